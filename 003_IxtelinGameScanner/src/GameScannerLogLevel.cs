namespace Ixtelin.GameScanner
{
    #region Log levels

    // GS_LogMessage ignores its level, so every name below stands for the one level that it logs at.

    static class LogLevel
    {
        public const uint LOG_INFO = 0;
        public const uint INFO = LOG_INFO;
        public const uint Info = LOG_INFO;
    }

    static class Exceptions
    {
        public const uint DEBUG = LogLevel.LOG_INFO;
    }

    static class GSLogVerboseLevel
    {
        public const uint INFO = LogLevel.LOG_INFO;
    }

    static class Constants
    {
        public enum eLogVerbosity
        {
            DEFAULT = (int)LogLevel.LOG_INFO
        }
    }

    enum GameScannerLogLevel
    {
        GS_INFO = (int)LogLevel.LOG_INFO
    }

    enum loglevel
    {
        LOGLEVEL_VERBOSE = (int)LogLevel.LOG_INFO
    }

    #endregion
}
