/*
 * Gives the program one shared logger that hands each message to a log4net logger named after the
 * Logger type, choosing the log4net level from LogLevels.
 */
using log4net;

namespace BelsaTra.Utils
{
    public enum LogLevels
    {
        Debug,
        Error
    }

    /// <summary>
    /// One shared logger that writes to log4net at the given level.
    /// </summary>
    public class Logger
    {
        private static readonly Logger instance = new Logger();
        private readonly ILog log = LogManager.GetLogger(typeof(Logger));

        private Logger()
        {
        }

        public static Logger Instance()
        {
            return instance;
        }

        public void WriteLog(LogLevels level, string message)
        {
            // Every level other than Error, which here means Debug, goes to log.Debug.
            if (level == LogLevels.Error)
                log.Error(message);
            else
                log.Debug(message);
        }
    }
}
