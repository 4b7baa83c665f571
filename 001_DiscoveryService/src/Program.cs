/*
 * Starts the discovery service. GlobalSet keeps the poller URL and port taken from the command
 * line, and Main requires at least one argument. Main sets the log path, scans every argument for
 * an http(s) URL ending in a port, logs start-up, runs AppServiceStartUp.startUp, then builds and
 * runs the host, which blocks until shutdown. Exceptions from start-up or the host are logged, not
 * rethrown.
 */
using DiscoveryService.Configurations;
using System.Text.RegularExpressions;
using DiscoveryService.Controllers;
using static DiscoveryService.Shared;

public static class GlobalSet
{
    public static string PollerURL;
    public static int Port;
}

namespace DiscoveryService
{
    public partial class Program
    {
        public static void Main(string[] args)
        {
            // Configure logging
            SharedLogger.SetLoggingPath("DiscoverySvc");


            if (args == null || args.Length == 0)
            {
                throw new ArgumentNullException("No Poller URL provided.", (Exception)null);
            }


            #region Blocking Port Access

            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    string regexMatch = @"^http(s)?:\/\/.{1,}:[1-9][0-9]{0,4}$";

                    //compare full string
                    Match match = Regex.Match(args[i], regexMatch, RegexOptions.IgnoreCase);
                    if (match.Success)
                    {
                        try
                        {
                            GlobalSet.PollerURL = match.Value;
                            GlobalSet.Port = Convert.ToInt32(match.Value.Split(':').LastOrDefault());
                        }
                        catch(Exception e)
                        {
                            Logger.Error("Error while parsing Poller URL.", e);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Error while parsing Poller URL.", e);
            }

            #endregion Blocking Port Access

            try
            {
                Logger.Info("Aggregator has been started.");
                Logger.Debug($"Discovery Service start up paramters: {string.Join(' ', args)}");

                Console.WriteLine("Welcome to Discovery Service!");

                AppServiceStartUp.startUp();

                var host = CreateHostBuilder(args).Build();
                host.Run();

            }
            catch (Exception e)
            {
                Logger.Error("Error while starting aggregator..", e);
            }
        }
    }
}
