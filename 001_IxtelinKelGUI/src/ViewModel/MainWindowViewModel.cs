using Ixtelin.WPF.Library.MVVM;

namespace Ixtelin.Kel.ViewModel
{
    public class MainWindowViewModel : ViewModelBase
    {
        private object modalContent;

        /// <summary>
        /// The view model shown as a modal layer over the main window; null while none is.
        /// </summary>
        public object ModalContent
        {
            get { return modalContent; }
            private set { Set(ref modalContent, value); }
        }

        /// <summary>
        /// The layer has no use for a parameter of its own; the program passes none.
        /// </summary>
        public void ShowModalWindow(object viewModel, object parameter)
        {
            ModalContent = viewModel;
        }
    }
}
