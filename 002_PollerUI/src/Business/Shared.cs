/*
 * Holds process-wide state shared by the business and data layers. The static constructor runs on
 * first use of any member. It logs through Logger, which builds the log on first read and caches
 * it, then looks for poller.db in the base directory. ConnectionString and dbManager are set only
 * if that file exists; otherwise both stay null and an error is logged.
 */
using PollerUI.Data;
using System;
using System.IO;
using static System.Net.Mime.MediaTypeNames;

namespace PollerUI.Business
{
    internal static class Shared
    {
        internal const string SharedKey = "";
        static Shared()
        {
            Logger.Debug("Application Started.");
            CurrentWorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            DbFilePath = Path.Combine(CurrentWorkingDirectory, "poller.db");
            if (File.Exists(DbFilePath))
            {
                ConnectionString = "Data Source=" + DbFilePath;
                dbManager = new DbManager(ConnectionString);
                return;
            }
            Logger.Error("Db File at " + DbFilePath + " Location not found.");
        }

        private static log4net.ILog _log;
        internal static log4net.ILog Logger
        {
            get
            {
                if (_log != null)
                    return _log;
                return _log = Business.Logger.SetupAndGetLog();
            }
        }

        internal static DbManager dbManager { get; set; } = null;
        internal static string ConnectionString { get; set; } = null;
        /// <summary>
        /// Defaults to 0 until assigned; DbManager filters and stamps discoveryinfo rows with it.
        /// </summary>
        internal static int PollerId { get; set; }

        internal static string CurrentWorkingDirectory { get; set; } = null;

        internal static string DbFilePath { get; set; } = null;
    }
}
