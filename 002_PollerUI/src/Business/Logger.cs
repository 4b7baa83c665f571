/*
 * Configures log4net in code rather than from a config file, and offers two independent setups.
 * SetupLog attaches a size-rolling file appender and an in-memory appender to the root logger and
 * lets Info and above through. SetupAndGetLog attaches a rolling file under the app's Logs folder
 * and a colored console appender to one logger named "Logger", opens it to every level and returns
 * it. Shared.Logger calls SetupAndGetLog once and caches the result. Each call adds new appenders
 * without removing earlier ones.
 */
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using System;
using System.IO;

namespace PollerUI.Business
{
    public class Logger
    {
        public static void SetupLog()
        {
            // From .NET Core you need to do this first to access hidden shortcuts 
            Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();

            // tell log4net where to get conversion pattern
            PatternLayout patternLayout = new PatternLayout();
            // %-5level pads the level name to five characters, so "INFO" becomes "INFO " and the
            // columns line up.
            patternLayout.ConversionPattern = "%date %-5level %logger - %message%newline";
            // log4net components apply their properties only in ActivateOptions, so it comes after
            // every setter here and for the appenders below.
            patternLayout.ActivateOptions();

            // configuration file writer
            RollingFileAppender roller = new RollingFileAppender();
            roller.AppendToFile = true;

            // build file path
            roller.File = "TestLog.log";
            roller.Layout = patternLayout;
            // Once the file reaches 5MB it rolls over, keeping at most five older files.
            roller.MaxSizeRollBackups = 5;
            roller.MaximumFileSize = "5MB";
            roller.RollingStyle = RollingFileAppender.RollingMode.Size;
            roller.ActivateOptions();
            hierarchy.Root.AddAppender(roller);

            // add in memory appender
            MemoryAppender memory = new MemoryAppender();
            memory.ActivateOptions();
            hierarchy.Root.AddAppender(memory);

            // tell master logger to listen for logging
            hierarchy.Root.Level = log4net.Core.Level.Info;
            // Marks the repository as configured, so log4net treats it as set up without any
            // config file.
            hierarchy.Configured = true;

        }

        internal static ILog SetupAndGetLog()
        {
            PatternLayout patternLayout = new PatternLayout();
            // %M adds the calling method's name, which log4net finds from caller location
            // information on each event.
            patternLayout.ConversionPattern = "%date %-level %logger - %message [in %M]%newline";
            patternLayout.ActivateOptions();

            RollingFileAppender roller = new RollingFileAppender();
            roller.AppendToFile = true;
            roller.File = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", $"{AppDomain.CurrentDomain.FriendlyName}.log");
            roller.Layout = patternLayout;
            // Up to 50 rolled files of 10MB plus the live file cap disk use near 510MB.
            roller.MaxSizeRollBackups = 50;
            roller.MaximumFileSize = "10MB";
            roller.RollingStyle = RollingFileAppender.RollingMode.Size;
            roller.ActivateOptions();

            ConsoleAppender consoleAppender = new ConsoleAppender { Layout = patternLayout };

            ManagedColoredConsoleAppender coloredConsoleAppender = new ManagedColoredConsoleAppender { Layout = patternLayout };
            // Only Debug, Info and Error get colors. log4net uses the nearest mapping at or below
            // an event's level, so Warn shows blue and Fatal red.
            ManagedColoredConsoleAppender.LevelColors debugColors = new ManagedColoredConsoleAppender.LevelColors();
            debugColors.Level = log4net.Core.Level.Debug;
            debugColors.ForeColor = ConsoleColor.Green;
            coloredConsoleAppender.AddMapping(debugColors);

            ManagedColoredConsoleAppender.LevelColors infoColors = new ManagedColoredConsoleAppender.LevelColors();
            infoColors.Level = log4net.Core.Level.Info;
            infoColors.ForeColor = ConsoleColor.Blue;
            coloredConsoleAppender.AddMapping(infoColors);

            ManagedColoredConsoleAppender.LevelColors errorColors = new ManagedColoredConsoleAppender.LevelColors();
            errorColors.Level = log4net.Core.Level.Error;
            errorColors.ForeColor = ConsoleColor.Red;
            coloredConsoleAppender.AddMapping(errorColors);

            coloredConsoleAppender.ActivateOptions();

            ILog log = log4net.LogManager.GetLogger("Logger");
            // The cast exposes AddAppender, which ILog does not offer.
            log4net.Repository.Hierarchy.Logger logger = (log4net.Repository.Hierarchy.Logger)log.Logger;
            logger.AddAppender(roller);
            logger.AddAppender(coloredConsoleAppender);
            // Level All lets every event through to this logger's appenders.
            logger.Level = logger.Hierarchy.LevelMap["All"];
            logger.Repository.Configured = true;
            return log;
        }
    }
}
