namespace Ixtelin.GameScanner
{
    #region Log levels

    // GS_LogMessage ignores its level, so the scanner logs at this one level.

    static class LogLevel
    {
        public const uint LOG_INFO = 0;
    }

    #endregion
}
