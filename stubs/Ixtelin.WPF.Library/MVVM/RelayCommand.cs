// Stand-in for the maker's WPF library (Ixtelin.WPF.Library.MVVM): a command that runs an action.
using System;
using System.Windows.Input;

namespace Ixtelin.WPF.Library.MVVM
{
    public class RelayCommand : ICommand
    {
        private readonly Action execute;

        public RelayCommand(Action execute)
        {
            this.execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            execute();
        }
    }
}
