/*
 * Sets up log4net output for the service and routes its logging calls through one shared log.
 * SetupAndGetLog builds a size-rolling file appender under Logs beside the executable and a
 * colored console appender. It attaches both to a logger named "Logger" and sets that logger's
 * level from a number. Shared.InitializeLogger caches the result. SetupLog instead configures the
 * root repository with a small rolling file and a memory appender at Info. The static
 * Info/Debug/Warn/Error helpers forward to the cached log, so InitializeLogger, reached through
 * SharedLogger.SetLoggingPath, must run before any of them.
 */
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using Newtonsoft.Json;
using System;
using System.IO;
using System.IO.Compression;

namespace DiscoveryService
{

    public class Logger
    {
        public static void SetupLog()
        {
            // Get the Root Log4Net Repository
            Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();
            // Create log layout format.
            PatternLayout patternLayout = new PatternLayout();
            patternLayout.ConversionPattern = "%date %-5level %logger - %message%newline";
            patternLayout.ActivateOptions();
            // Define the Rolling File Appender options.
            RollingFileAppender roller = new RollingFileAppender();
            roller.AppendToFile = true;
            // TestLog.log is a relative path, so it resolves against the process's current
            // directory rather than the executable's folder.
            roller.File = "TestLog.log";
            roller.Layout = patternLayout;
            // Rolls at 5 MB and keeps five backups, so this log tops out near 30 MB: the live file
            // plus five rolled ones.
            roller.MaxSizeRollBackups = 5;
            roller.MaximumFileSize = "5MB";
            roller.RollingStyle = RollingFileAppender.RollingMode.Size;
            roller.ActivateOptions();
            // Attach this to Root.
            hierarchy.Root.AddAppender(roller);

            // Define the Memory Appender Log.
            MemoryAppender memory = new MemoryAppender();
            memory.ActivateOptions();
            // Attach this to Root.
            hierarchy.Root.AddAppender(memory);
            // Assert the log level required. Can be a logger config setting.
            hierarchy.Root.Level = Level.Info;
            // Mark hierarchy as configured.
            hierarchy.Configured = true;
        }

        /// <summary>
        /// Each call attaches a new file appender and console appender to the same logger named
        /// "Logger", so a second call would write every line twice; Shared.InitializeLogger calls
        /// it only while its cached log is null. The repository is marked configured at the end
        /// because log4net treats an unconfigured repository as disabled and drops every event.
        /// </summary>
        internal static ILog SetupAndGetLog(int logLevel)
        {
            var patternLayout = new log4net.Layout.PatternLayout();
            patternLayout.ConversionPattern = "%date %-level %logger - %message [in %M]%newline";
            patternLayout.ActivateOptions();

            var roller = new RollingFileAppender();
            roller.AppendToFile = true;
            // For example, a process whose friendly name is Svc.exe writes Logs\Svc.exe.log under
            // its base directory.
            var rollingLogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", AppDomain.CurrentDomain.FriendlyName + ".log");
            roller.File = rollingLogPath;
            roller.Layout = patternLayout;
            // Up to 50 backups of 10 MB each, so together with the live file this log can reach
            // about 510 MB.
            roller.MaxSizeRollBackups = 50;
            roller.MaximumFileSize = "10MB";
            roller.RollingStyle = RollingFileAppender.RollingMode.Size;
            roller.ActivateOptions();
            ConsoleAppender consoleAppender = new ConsoleAppender();
            consoleAppender.Layout = patternLayout;
            var managedColoredConsoleAppender = new ManagedColoredConsoleAppender();
            managedColoredConsoleAppender.Layout = patternLayout;
            // Debug prints green, Info blue and Error red; Warn and Fatal get no mapping here.
            log4net.Appender.ManagedColoredConsoleAppender.LevelColors DEBUG_COLOR = new log4net.Appender.ManagedColoredConsoleAppender.LevelColors { Level = log4net.Core.Level.Debug, ForeColor = ConsoleColor.Green };
            managedColoredConsoleAppender.AddMapping(DEBUG_COLOR);
            managedColoredConsoleAppender.AddMapping(new log4net.Appender.ManagedColoredConsoleAppender.LevelColors { Level = log4net.Core.Level.Info, ForeColor = ConsoleColor.Blue });
            managedColoredConsoleAppender.AddMapping(new log4net.Appender.ManagedColoredConsoleAppender.LevelColors { Level = log4net.Core.Level.Error, ForeColor = ConsoleColor.Red });
            managedColoredConsoleAppender.ActivateOptions();
            // The appenders go on this named logger rather than on the root, so loggers elsewhere
            // in the hierarchy do not write to them.
            var log = LogManager.GetLogger("Logger");
            ((log4net.Repository.Hierarchy.Logger)log.Logger).AddAppender(roller);
            ((log4net.Repository.Hierarchy.Logger)log.Logger).AddAppender(managedColoredConsoleAppender);
            // 1 maps to Error, 2 to Info and 3 to Debug; any other value, such as 0 or 4, lets
            // every level through.
            switch (logLevel)
            {
                case 1:
                    ((log4net.Repository.Hierarchy.Logger)log.Logger).Level = ((log4net.Repository.Hierarchy.Logger)log.Logger).Hierarchy.LevelMap["Error"];
                    break;
                case 2:
                    ((log4net.Repository.Hierarchy.Logger)log.Logger).Level = ((log4net.Repository.Hierarchy.Logger)log.Logger).Hierarchy.LevelMap["Info"];
                    break;
                case 3:
                    ((log4net.Repository.Hierarchy.Logger)log.Logger).Level = ((log4net.Repository.Hierarchy.Logger)log.Logger).Hierarchy.LevelMap["Debug"];
                    break;
                default:
                    ((log4net.Repository.Hierarchy.Logger)log.Logger).Level = ((log4net.Repository.Hierarchy.Logger)log.Logger).Hierarchy.LevelMap["All"];
                    break;
            }
            ((log4net.Repository.Hierarchy.Logger)log.Logger).Repository.Configured = true;
            return log;
        }

        // The service's code logs through Logger.Info/Debug/Warn/Error; each goes to the log that
        // Shared.InitializeLogger built, naming the caller's method, not these.
        internal static void Info(object message, Exception exception = null) => Log(Level.Info, message, exception);
        internal static void Debug(object message, Exception exception = null) => Log(Level.Debug, message, exception);
        internal static void Warn(object message, Exception exception = null) => Log(Level.Warn, message, exception);
        internal static void Error(object message, Exception exception = null) => Log(Level.Error, message, exception);

        private static void Log(Level level, object message, Exception exception)
        {
            // log4net takes typeof(Logger) as the boundary type and skips the wrapper frames up to
            // it when it works out the %M method name.
            Shared.Logger.Logger.Log(typeof(Logger), level, message, exception);
        }

    }

}

namespace DiscoveryService
{
    internal static class SharedLogger
    {
        /// <summary>
        /// Starts the service's log at the config.ini [Logging] log_level, in Logs beside the
        /// executable, before anything else logs. name is the service that writes it.
        /// </summary>
        internal static void SetLoggingPath(string name)
        {
            // Touching Shared first runs its static constructor, which builds pConfig; the log is
            // still null at that point, so any error that constructor hits goes unrecorded.
            Shared.InitializeLogger(Shared.pConfig.LogLevel);
            Shared.Logger.Info($"{name} logs to {Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs")}");
        }
    }
}
