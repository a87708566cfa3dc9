// Stand-in for the maker's WPF library (Ixtelin.WPF.Library.Logging): a named log4net logger.
using System.IO;
using log4net;
using log4net.Config;

namespace Ixtelin.WPF.Library.Logging
{
    public class Log4netLogger
    {
        private ILog logger;

        public void Configure(string configPath)
        {
            XmlConfigurator.Configure(new FileInfo(configPath));
        }

        public void CreateLogger(string name)
        {
            logger = LogManager.GetLogger(typeof(Log4netLogger).Assembly, name);
        }

        /// <summary>Nothing is written before CreateLogger.</summary>
        public void LogError(string message)
        {
            if (logger != null)
            {
                logger.Error(message);
            }
        }
    }
}
