namespace Ixtelin.Kel.Model.Games
{
    public enum BoostOrRestoreState
    {
        Restoring,
        RestoreSuccess
    }

    /// <summary>
    /// Sent through the messenger as a boost or restore starts and ends.
    /// </summary>
    public class GameBoostAndRestoreNotifyMessage
    {
        public GameBoostAndRestoreNotifyMessage(BoostOrRestoreState state, bool isShutdown)
        {
            State = state;
            IsShutdown = isShutdown;
        }

        public BoostOrRestoreState State { get; private set; }

        /// <summary>True when the program is closing.</summary>
        public bool IsShutdown { get; private set; }
    }
}
