/*
 * Holds error message texts.
 */
using System;

namespace DiscoveryService.Utils
{
    /// <summary>
    /// AGENT_ALREADY_INSTALLED, AGENT_UPDATED, AGENT_NOT_INSTALLED, HOST_EXIST_MESSAGE,
    /// REMOTEHOST_NOT_REACHABLE and SNMP_ERROR_MSG each contain a {0} placeholder. If one is used
    /// without string.Format, the literal "{0}" stays in the text.
    /// </summary>
    class Errors
    {
        internal const String DEFAULT_ERROR = "Error while connecting to Machine or Parsing Data.";
        internal const String SSH_ERROR_TO_CHECK_IN_STRING = "Retry-0 : Failed to";
        internal const String ERROR = "error in credentials";
        /// <summary>
        /// The port list is part of the fixed message text and is never filled in from a value.
        /// </summary>
        internal const String PORT_NOT_REACHABLE = "Machine or port [5985, 5986] is not reachable";
        internal const String WINRM_NOT_APPLIED = "Check endpoint, May be winrm is not applied";
        internal const string HOST_EXIST_MESSAGE = "Host already exist with ID={0}";
        internal const string AGENT_ALREADY_INSTALLED = "{0} Agent is already installed";
        internal const string AGENT_UPDATED = "{0} Agent is updated";
        internal const string AGENT_NOT_INSTALLED = "{0} Agent is not installed";
        internal const string REMOTEHOST_NOT_REACHABLE = "Remotehost is not reachable with credential {0}";
        internal const string FILESHARING_OR_UAC_DISABLE = "File sharing or user access control may be disable on remote host.";
        internal const string SNMP_ERROR_MSG = "snmp credential : Retry-0 : Failed to establish connection with {0}";
        internal const string AGENT_BUILD_DOWNLOAD_FAIL = "Agent build download fail.";
        internal const string INVALID_CREDENTIAL_PROFILE = "Invalid credential profile.";
    }

}
