/*
 * Runs discovery as a hosted background service. At start it creates the shared DbManager and its
 * tables, then starts a one-minute timer that relaunches PollerUI.exe when no PollerUI process is
 * running. Next it runs Discover and SentPendingDataToServer of one DiscoveryService on two
 * background threads. ExecuteAsync then waits in five-minute steps until the host cancels, and on
 * cancellation it kills any running PollerUI processes.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using DiscoveryService.Utils;
using System.IO;
using System.Diagnostics;
using System;

namespace DiscoveryService
{
    public class DiscoveryWorker : Microsoft.Extensions.Hosting.BackgroundService
    {
        private readonly Microsoft.Extensions.Logging.ILogger<DiscoveryWorker> _logger;
        private readonly IConfiguration _configuration;
        private System.Timers.Timer _minuteTimer;
        public DiscoveryWorker(Microsoft.Extensions.Logging.ILogger<DiscoveryWorker> logger, IConfiguration configuration)
        {
            _logger = logger;
            _configuration = configuration;
        }

        protected override async System.Threading.Tasks.Task ExecuteAsync(System.Threading.CancellationToken stoppingToken)
        {

            try
            {

                InitializeApp();
                // Adds a server certificate check that accepts a certificate only when no SSL
                // policy errors were reported.
                System.Net.ServicePointManager.ServerCertificateValidationCallback += (sender, cert, chain, error) => error == System.Net.Security.SslPolicyErrors.None;
                try
                {
                    DiscoveryService discoveryService = new DiscoveryService(_configuration);

                    var discoveryThread = new Thread(() =>
                    {
                        discoveryService.Discover();
                    });
                    // Both threads share one DiscoveryService instance; as background threads,
                    // they do not keep the process alive once the host stops.
                    discoveryThread.IsBackground = true;
                    discoveryThread.Start();
                    var uploadThread = new Thread(() =>
                    {
                        discoveryService.SentPendingDataToServer();
                    });
                    uploadThread.IsBackground = true;
                    uploadThread.Start();
                }
                catch (Exception ex)
                {
                    // A failure here is only logged, and the service stays in its wait loop with
                    // no worker threads.
                    Shared.Logger.Error("Error while starting process.", ex);
                }
                while (!stoppingToken.IsCancellationRequested)
                {
                    Shared.Logger.Debug($"poller running in background. at: {DateTimeOffset.Now}");
                    // 300000 ms is five minutes. With stoppingToken passed in, a host stop ends
                    // the delay with TaskCanceledException, which lands in the handler below.
                    await Task.Delay(300000, stoppingToken);
                }
                Shared.Logger.Debug("Windows Discovery Service Stopped.");

            }
            catch (TaskCanceledException)
            {
                Shared.Logger.Info("Service stop request received. stopping service.");
                try
                {
                    // Every PollerUI process is killed; a failure to kill one process, or to list
                    // them, is ignored so that shutdown continues.
                    var processes = Process.GetProcessesByName("PollerUI");
                    foreach (var process in processes)
                    {
                        try
                        {
                            process.Kill();
                        }
                        catch
                        {
                        }
                    }
                }
                catch { }
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error While Running Discovery Service.", ex);
                System.Environment.Exit(0);
            }
        }
        /// <summary>
        /// Creates Shared.dbManager and its three tables before the worker threads start, then
        /// starts the timer. A failure is written to error.log in the working directory, replacing
        /// its earlier content, and the service keeps running.
        /// </summary>
        private void InitializeApp()
        {
            //Initialize DB
            try
            {
                Shared.dbManager = new DbManager(Shared.ConnectionString);
                Shared.dbManager.CreateTable_discoveryinfo();
                Shared.dbManager.CreateTable_discoverysummary();
                Shared.dbManager.CreateWolTable();
                
                _minuteTimer = new System.Timers.Timer();
                _minuteTimer.AutoReset = true;
                _minuteTimer.Elapsed += _minuteTimer_Elapsed;
                // AutoReset makes the timer fire every 60000 ms, and its handler runs on a
                // thread-pool thread.
                _minuteTimer.Interval = 60 * 1000;
                _minuteTimer.Enabled = true;
                _minuteTimer.Start();
                
            }
            catch (Exception ex)
            {
                File.WriteAllText(Path.Combine(Shared.CurrentWorkingDirectory, "error.log"), "Error while initializing Application. : " + ex.ToString() + " ");
            }
        }
        /// <summary>
        /// Exceptions are swallowed, so a failed launch is simply tried again on the next tick.
        /// </summary>
        private void _minuteTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                string pollerUiPath = Path.Combine(Shared.CurrentWorkingDirectory, "PollerUI.exe");

                var processes = Process.GetProcessesByName("PollerUI");
                if (processes is null || processes.Length == 0)
                {
                    ProcessAsUser.Launch(pollerUiPath);
                }

            }
            catch
            {
            }
        }
    }
}
