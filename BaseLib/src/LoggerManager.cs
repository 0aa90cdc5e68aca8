using NLog;

namespace Belmevel.BaseLib
{
    /// <summary>
    /// Hands out the NLog loggers by name; NLog.config beside the program routes each to its file.
    /// </summary>
    public class LoggerManager
    {
        static LoggerManager() => Instance = new LoggerManager();
        private LoggerManager()
        {
        }
        public static LoggerManager Instance
        {
            get;
        }

        public Logger GetLogger(string name)
        {
            return LogManager.GetLogger(name);
        }

        public void Flush()
        {
            LogManager.Flush();
        }
    }
}
