// Stand-in for the maker's common library (Ixtelin.Emily.Common): ILogger written to log4net.
using System;
using log4net;

namespace Ixtelin.Emily.Common
{
    public class Log4netLogger : ILogger
    {
        private readonly ILog log;

        public Log4netLogger(Type type)
        {
            log = LogManager.GetLogger(type);
        }

        public void Debug(string format, params object[] args)
        {
            log.DebugFormat(format, args);
        }

        public void Debug(Exception exception)
        {
            log.Debug(exception.Message, exception);
        }

        public void Warn(string format, params object[] args)
        {
            log.WarnFormat(format, args);
        }

        public void Error(string format, params object[] args)
        {
            log.ErrorFormat(format, args);
        }

        public void Error(Exception exception, string format, params object[] args)
        {
            log.Error(string.Format(format, args), exception);
        }
    }
}
