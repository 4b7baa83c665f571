/*
 * Holds the service's process-wide state in static members. These include file and folder paths
 * derived from the executable's folder, the configuration objects, the cached log4net log, and
 * runtime values that other code sets and reads. The static constructor fixes the paths, creates
 * the two discovery folders and builds the configuration objects the first time any member is
 * touched. InitializeLogger must run before anything logs through Shared.Logger or the Logger
 * helpers. StartUDPService answers UDP discovery queries on GlobalSet.Port, using CheckPXE to
 * decide whether to answer the PXE query.
 */
#region Region for Namespace Declarations

using DiscoveryService.DTO;
using DiscoveryService.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

#endregion

namespace DiscoveryService
{
    internal static class Shared
    {
        /// <summary>
        /// Set only by InitializeLogger; until then Logger returns null.
        /// </summary>
        private static log4net.ILog _log = null;
        internal static PollerConfiguration pConfig { get; set; }
        internal static log4net.ILog Logger
        {
            get { return _log; }
        }
        internal static DbManager dbManager { get; set; }
        internal static int IdIncremental;
        internal static bool IsServerReachable;
        internal static Dictionary<string, object> RDPProxy { get; set; } = new Dictionary<string, object>();

        internal static int GoProcessID;
        internal static Configuration Configuration { get; set; }
        internal static int PollerId { get; set; }
        internal static string Token { get; set; }
        internal static DateTime PreviousGeneratedTime;
        internal static SNMPDATA snmpMAPData { get; set; }
        internal static string CurrentWorkingDirectory { get; set; }
        internal static string CommandStateFilePath { get; set; }
        internal static string DbFilePath { get; set; }
        internal static string ConnectionString { get; set; }
        public static string DiscoveryContextPath { get; private set; }
        public static string DiscoveryCommandPath { get; private set; }
        internal static string NMAPPATH = string.Empty;

        internal static string PrimaryDNS { get; set; }
        internal static string SecondaryDNS { get; set; }
        public static string ScanName { get; internal set; }
        public static int ScanId { get; internal set; }
        internal static string DATADIR = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zenrerix", "Poller");
        public static DateTime LastVersionCheckTime { get; internal set; }

        internal static string ConfigFilePath { get; set; }
        internal static string OSIMAGEPATH = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Runs once, the first time any Shared member is used; the field initializers above run
        /// just before it.
        /// </summary>
        static Shared()
        {
            try
            {
                Token = "";
                CurrentWorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;

                // All of these files sit in the executable's folder. For example, a base directory
                // of D:\Svc\ gives D:\Svc\poller.db and the connection string Data
                // Source=D:\Svc\poller.db.
                DbFilePath = Path.Combine(CurrentWorkingDirectory, "poller.db");
                CommandStateFilePath = Path.Combine(CurrentWorkingDirectory, "CommandState.txt");
                ConnectionString = "Data Source=" + DbFilePath;

                DiscoveryContextPath = Path.Combine(CurrentWorkingDirectory, "discovery_context");
                DiscoveryCommandPath = Path.Combine(CurrentWorkingDirectory, "discovery_command");

                ConfigFilePath = Path.Combine(CurrentWorkingDirectory, "config.ini");


                // Create Discovery Context & Command Directory
                IOUtil.CreateDirectoryIfNotExist(DiscoveryContextPath);
                IOUtil.CreateDirectoryIfNotExist(DiscoveryCommandPath);

                pConfig = new PollerConfiguration();
                Configuration = new Configuration();
            }
            catch (Exception ex)
            {
                Logger?.Error("Error while initializing Shared Class.", ex);
            }
        }

        /// <summary>
        /// Builds the log on the first call only; later calls keep the existing log and ignore
        /// logLevel. It returns true on both branches, and an exception from SetupAndGetLog
        /// propagates to the caller.
        /// </summary>
        internal static bool InitializeLogger(int logLevel)
        {
            bool isLoggerInitialized = false;
            if (_log == null)
            {
                _log = global::DiscoveryService.Logger.SetupAndGetLog(logLevel);
                _log.Info("Logger Initialized.");
                isLoggerInitialized = true;
            }
            else
                isLoggerInitialized = true;
            return isLoggerInitialized;
        }
        internal static void LogExeDetails(string exename, PollerConfiguration pConfig)
        {
            if (System.IO.File.Exists(exename))
            {
                System.Diagnostics.FileVersionInfo fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(exename);
                var fileInfo = new System.IO.FileInfo(exename);
                Logger.Info($" ***** Service Version {fvi.FileVersion} ({fileInfo.LastWriteTime.ToString("yyyyMMddHHmm")}) Started ***** ");
                pConfig.PollerVersion = $"{fvi.FileMajorPart}.{fvi.FileMinorPart}.{fvi.FileBuildPart}";
                pConfig.WritetoINI("General", "pollerversion", pConfig.PollerVersion);
            }
        }
        internal static void StartUDPService()
        {
            try
            {
                // The socket listens on the same GlobalSet.Port that each reply advertises. The
                // catch below covers only creating the socket, for example when the port is
                // already bound, because the loop runs on its own task and this method returns at
                // once.
                var udp = new System.Net.Sockets.UdpClient(GlobalSet.Port);
                _ = Task.Run(async () =>
                  {
                      while (true)
                      {
                          var res = await udp.ReceiveAsync();
                          var text = System.Text.Encoding.UTF8.GetString(res.Buffer);
                          // A query must match the whole UTF-8 payload exactly, with no trailing
                          // newline; on port 5000, for example, the reply ends in :5000.
                          if (text == "ZENRERIX_WINDOWS_POLLER?")
                          {
                              var reply = $"ZENRERIX_WINDOWS_POLLER_HERE:{GlobalSet.Port}";
                              var buffer = System.Text.Encoding.UTF8.GetBytes(reply);
                              await udp.SendAsync(buffer, buffer.Length, res.RemoteEndPoint);
                          }
                          else if (text == "ZENRERIX_WINPXE_POLLER?")
                          {
                              var pxepath = string.Empty;
                              // This query gets a reply only when a PXE folder exists; otherwise
                              // the sender hears nothing.
                              var ispxe = Shared.CheckPXE(ref pxepath);
                              if (ispxe)
                              {
                                  var reply = $"ZENRERIX_WINPXE_POLLER_HERE:{GlobalSet.Port}";
                                  var buffer = System.Text.Encoding.UTF8.GetBytes(reply);
                                  await udp.SendAsync(buffer, buffer.Length, res.RemoteEndPoint);
                              }
                          }
                          // Pauses 100 ms after every datagram, so at most about ten are handled
                          // per second.
                          System.Threading.Thread.Sleep(100);
                      }
                  });
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error in UDP service: " + ex.Message);
            }
        }
        /// <summary>
        /// Returns true and sets pxepath when a PXE folder sits beside the executable's folder;
        /// otherwise pxepath is left as passed.
        /// </summary>
        internal static bool CheckPXE(ref string pxepath)
        {
            var currentDir = CurrentWorkingDirectory;

            // The trailing separator is trimmed because GetParent of C:\App\Bin\ would return
            // C:\App\Bin itself. Once trimmed, C:\App\Bin has the parent C:\App, and the check
            // looks at C:\App\PXE.
            if (currentDir.EndsWith(Path.DirectorySeparatorChar))
            {
                currentDir = currentDir.Substring(0, currentDir.Length - 1);
            }
            //Get upper folder path
            var upperFolder = Directory.GetParent(currentDir).FullName;
            //Combine upper folder with PXE folder
            var pxeFolder = Path.Combine(upperFolder, "PXE");
            if (Directory.Exists(pxeFolder))
            {
                pxepath = pxeFolder;
                return true;

            }
            return false;

        }

    }
}
