using Ixtelin.WPF.Library.MVVM;

namespace Ixtelin.Kel.ViewModel
{
    /// <summary>
    /// The progress layer shown over the main window while boosted games are restored.
    /// </summary>
    public class BoostAndRestoreProgressViewModel : ViewModelBase
    {
        private string boostOrRestoreTip;
        private int restoreProgress;

        public string BoostOrRestoreTip
        {
            get { return boostOrRestoreTip; }
            set { Set(ref boostOrRestoreTip, value); }
        }

        public int RestoreProgress
        {
            get { return restoreProgress; }
            set { Set(ref restoreProgress, value); }
        }
    }
}
