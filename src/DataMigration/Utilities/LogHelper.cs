/*
 * Routes log calls to NLog. Overloads without a Logger write through the shared "dmService"
 * logger, and those that take one write through the caller's logger. InitiateLogger replaces
 * NLog's whole configuration with a single file target, so file output depends on it having run,
 * and the last call decides the one file that every logger writes to.
 */
using System;
using System.IO;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace DataMigration.Utilities
{
    /// <summary>
    /// Logging facade over NLog.
    /// </summary>
    public static class LogHelper
    {
        /// <summary>
        /// Shared by every overload without a Logger parameter, so their entries carry the logger
        /// name dmService.
        /// </summary>
        private static readonly Logger logger = LogManager.GetLogger("dmService");

        public static Logger Logger
        {
            get { return logger; }
        }

        /// <summary>
        /// Writes every logger's output to &lt;CommonApplicationData&gt;\Evritra\MigrationAssistant\Logs\&lt;name&gt;.log.
        /// </summary>
        public static void InitiateLogger(Logger logger, string name)
        {
            // The folder is machine-wide application data rather than per-user, so every account
            // on the machine logs to the same place.
            string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra", "MigrationAssistant", "Logs");
            var config = new LoggingConfiguration();
            var file = new FileTarget("file")
            {
                FileName = Path.Combine(logDir, name + ".log"),
                Layout = "${longdate} ${level:uppercase=true} ${logger} ${message} ${exception:format=tostring}"
            };
            // Trace through Fatal covers every level, so nothing is filtered out before it reaches
            // the file.
            config.AddRule(LogLevel.Trace, LogLevel.Fatal, file);
            // Assigning a new configuration discards any earlier one. A second call with another
            // name therefore sends all loggers, dmService included, to the second file.
            LogManager.Configuration = config;
            // The parameter shadows the static field, so this line goes out under the caller's
            // logger.
            logger.Info("{0} logger started", name);
        }

        public static void LogError(Logger logger, string format, params object[] args)
        {
            // Here too the parameter shadows the field, so the entry carries the caller's logger
            // name, not dmService.
            logger.Error(format, args);
        }

        public static void LogError(string format, params object[] args)
        {
            logger.Error(format, args);
        }

        public static void LogError(Exception ex, string message)
        {
            logger.Error(ex, message);
        }

        public static void LogError(Logger logger, Exception ex, string message)
        {
            logger.Error(ex, message);
        }

        public static void LogInfo(string format, params object[] args)
        {
            logger.Info(format, args);
        }

        public static void LogDebug(Logger logger, string format, params object[] args)
        {
            logger.Debug(format, args);
        }

        public static void LogDebug(string format, params object[] args)
        {
            logger.Debug(format, args);
        }
    }
}
