// Stand-in for the maker's WPF library (Ixtelin.WPF.Library.MVVM): base of the view models, telling
// bound views of changed properties.
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Ixtelin.WPF.Library.MVVM
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
