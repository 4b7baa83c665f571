/*
 * Holds string names of two command targets, compared by their exact text.
 */
using System;

namespace DiscoveryService.Utils
{
    class CommandType
    {
        internal const String REMOTE_NETWORK_AGENT_COMMAND_TARGET = "RemoteNetworkAgentCommandTarget";
        internal const String WAKE_UP_NOW_COMMAND_TARGET = "WakeUpNowCommandTarget";

    }
}
