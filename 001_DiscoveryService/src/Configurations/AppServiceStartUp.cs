namespace DiscoveryService.Configurations
{
    internal static class AppServiceStartUp
    {
        /// <summary>
        /// Runs once before the web host is built, after SharedLogger.SetLoggingPath has started the
        /// log: the service version in config.ini, and the UDP responder on GlobalSet.Port.
        /// </summary>
        internal static void startUp()
        {
            Shared.LogExeDetails(typeof(Program).Assembly.Location, Shared.pConfig);
            Shared.StartUDPService();
        }
    }
}
