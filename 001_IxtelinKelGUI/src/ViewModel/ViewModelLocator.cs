/*
 * Creates one view model per screen when the class is first used and hands out those same
 * instances. The main window's DataContext and any other reader of a property therefore share one
 * state. The exception report is a single shared object too, so its fields keep their values
 * between uses unless they are reset.
 */
namespace Ixtelin.Kel.ViewModel
{
    public static class ViewModelLocator
    {
        private static readonly BoostAndRestoreProgressViewModel boostAndRestoreProgressVM = new BoostAndRestoreProgressViewModel();
        private static readonly MainWindowViewModel mainWindowVM = new MainWindowViewModel();
        private static readonly ExceptionHandleViewModel exceptionHandleVM = new ExceptionHandleViewModel();

        public static BoostAndRestoreProgressViewModel BoostAndRestoreProgressVM
        {
            get { return boostAndRestoreProgressVM; }
        }

        public static MainWindowViewModel MainWindowVM
        {
            get { return mainWindowVM; }
        }

        public static ExceptionHandleViewModel ExceptionHandleVM
        {
            get { return exceptionHandleVM; }
        }
    }
}
