namespace Ixtelin.UpdateManagerUI
{
    /// <summary>
    /// Location on the screen to show the Updater Window
    /// </summary>
    public enum UpdaterLocation
    {
        /// <summary>
        /// Location is in the center of the screen
        /// </summary>
        Center,

        /// <summary>
        /// Location is at the bottom right of the screen (Updaters typically appear here)
        /// </summary>
        BottomRight
    }
}
