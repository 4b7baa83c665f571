/*
 * Groups three sets of string constants: agent kinds, install and uninstall actions, and OS
 * platform names. DISCOVERY_WITH_RDP is a separate value of its own, not a combination the code
 * builds from the DISCOVERY and RDP values.
 */
using System;

namespace DiscoveryService.Utils
{
    class AgentType
    {
        internal const String DISCOVERY = "discovery";
        internal const String RDP = "rdp";
        internal const String VNC = "vnc";
        internal const String DISCOVERY_WITH_RDP = "discovery_with_rdp";
    }

    class CommandAction
    {
        internal const String INSTALL = "install";
        internal const String UNINSTALL = "uninstall";
    }

    class OSPlatform
    {
        internal const String MAC = "mac";
        internal const String LINUX = "linux";
        internal const String UNIX = "unix";
        internal const String WINDOWS = "windows";
    }

}
