namespace DiscoveryService.Configurations
{
    internal static class AppServiceStartUp
    {
        /// <summary>
        /// Runs once before the web host is built: the logger, the service version in config.ini,
        /// and the UDP responder on GlobalSet.Port.
        /// </summary>
        internal static void startUp()
        {
            Shared.InitializeLogger(Shared.pConfig.LogLevel);
            Shared.LogExeDetails(typeof(Program).Assembly.Location, Shared.pConfig);
            Shared.StartUDPService();
        }
    }
}
