using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using Ixtelin.WPF.Library.MVVM;

namespace Ixtelin.Kel.ViewModel
{
    /// <summary>
    /// The report of an unhandled exception, with the files that go with it.
    /// </summary>
    public class ExceptionHandleViewModel : ViewModelBase
    {
        private Exception appException;

        public ExceptionHandleViewModel()
        {
            SupplementalFiles = new ObservableCollection<string>();
            CloseCommand = new RelayCommand(() => WindowUI.Close());
        }

        /// <summary>The window that shows this report; CloseCommand closes it.</summary>
        public Window WindowUI { get; set; }

        public ObservableCollection<string> SupplementalFiles { get; private set; }

        public Exception AppException
        {
            get { return appException; }
            set { Set(ref appException, value); }
        }

        public ICommand CloseCommand { get; private set; }
    }
}
