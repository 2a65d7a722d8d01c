/*
 * Static wrapper over one log4net logger. The static constructor loads log4net's settings from the
 * application config and fetches the logger. If either step throws, the exception is swallowed and
 * the logger stays null. Every logging method then silently does nothing, so logging can never
 * stop the program.
 */
using log4net;
using log4net.Config;
using System;


namespace Tellano.PmacOPC.PmacConnection
{
    public static class LogWriter
    {
        /// <summary>
        /// Stays null when setup in the static constructor failed, which is why each method checks
        /// it before logging.
        /// </summary>
        private static ILog log;
        private static object lockObject;


        static LogWriter()
        {
            lockObject = new object();

            try
            {
                lock (lockObject)
                {
                    if (log == null)
                    {
                        // Configure Log4Net
                        XmlConfigurator.Configure();

                        // Get Logger
                        log = LogManager.GetLogger(typeof(LogWriter));
                    }
                }
            }
            catch
            {
                // do not want to stop the application if LogWriter fails
            }
        }


        /// <summary>
        /// Passes the exception object to log4net alongside the message, so the configured layout
        /// can render its details.
        /// </summary>
        public static void LogException(string message, Exception ex)
        {
            if (log != null)
            {
                log.Error(message, ex);
            }
        }


        public static void LogWarning(string message)
        {
            if (log != null)
            {
                log.Warn(message);
            }
        }


        public static void LogInfo(string message)
        {
            if (log != null)
            {
                log.Info(message);
            }
        }


        public static void LogDebug(string message)
        {
            if (log != null)
            {
                log.Debug(message);
            }
        }

    }
}
