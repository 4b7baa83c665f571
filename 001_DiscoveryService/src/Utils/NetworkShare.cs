using log4net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace DiscoveryService.Utils
{
    /// <summary>
    /// Opens and drops SMB connections to UNC shares through the WNet functions in mpr.dll.
    /// </summary>
    internal static class NetworkShare
    {
        private const int RESOURCETYPE_DISK = 0x00000001;

        private const int NO_ERROR = 0;
        private const int ERROR_ACCESS_DENIED = 5;
        private const int ERROR_BAD_NETPATH = 53;
        private const int ERROR_BAD_NET_NAME = 67;
        private const int ERROR_INVALID_PASSWORD = 86;
        private const int ERROR_LOGON_FAILURE = 1326;
        private const int ERROR_NETWORK_UNREACHABLE = 1231;
        private const int ERROR_NO_NET_OR_BAD_PATH = 1203;
        private const int ERROR_SESSION_CREDENTIAL_CONFLICT = 1219;

        /// <summary>
        /// Field order and the Unicode charset must match the native NETRESOURCE layout. Reordering
        /// the fields breaks marshalling.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NETRESOURCE
        {
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string? lpLocalName;
            public string? lpRemoteName;
            public string? lpComment;
            public string? lpProvider;
        }

        [DllImport("mpr.dll", EntryPoint = "WNetAddConnection2", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int WNetAddConnection2(ref NETRESOURCE netResource,
                                                      string? password, string? username, int flags);

        [DllImport("mpr.dll", EntryPoint = "WNetCancelConnection2", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);

        /// <summary>
        /// Extracts the UNC share root \\server\share from a full UNC path.
        /// </summary>
        internal static string? GetShareRoot(string? uncPath)
        {
            // For example, \\srv\share\dir\file gives \\srv\share. A path of \\srv alone, or one
            // without a leading \\, gives null.
            if (string.IsNullOrWhiteSpace(uncPath) || !uncPath.StartsWith(@"\\"))
            {
                return null;
            }

            var trimmed = uncPath.Substring(2);
            var parts = trimmed.Split([@"\"], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
            {
                return null;
            }

            return @"\\" + parts[0] + @"\" + parts[1];
        }

        private static string GetServerRoot(string shareRoot)
        {
            // For example, \\srv\share gives \\srv.
            var trimmed = shareRoot.TrimStart('\\');
            var idx = trimmed.IndexOf('\\');
            return @"\\" + (idx >= 0 ? trimmed.Substring(0, idx) : trimmed);
        }

        internal sealed class ConnectResult
        {
            public bool Success;
            public int Code;
            public string? ErrorType;
            public string? ErrorMessage;
        }

        /// <summary>
        /// Drops any stale session to the UNC server/share and establishes a fresh network-share connection
        /// with the supplied credentials. If username is NULL or empty, the connection is attempted as the
        /// current user.
        /// </summary>
        internal static ConnectResult Connect(string? shareRoot, string? username, string? password,
                                              TimeSpan timeout)
        {
            // Validate inputs
            if (string.IsNullOrEmpty(shareRoot))
            {
                return new ConnectResult
                {
                    Success = false,
                    ErrorType = "PATH_NOT_FOUND",
                    ErrorMessage = "Image path is not a valid UNC network share."
                };
            }

            // Release any pre-existing mapping/session for this exact share and its server.
            try
            {
                // Both the share-level and the server-level sessions are dropped first. An
                // existing session under other credentials would otherwise make the new connection
                // fail with code 1219. WNet reports failure through its return value, which is
                // ignored here, so a missing session is not an error.
                WNetCancelConnection2(shareRoot!, 0, true);
            }
            catch
            {
            }

            try
            {
                WNetCancelConnection2(GetServerRoot(shareRoot!), 0, true);
            }
            catch
            {
            }

            var netResource = new NETRESOURCE
            {
                dwType = RESOURCETYPE_DISK,
                lpRemoteName = shareRoot
            };

            // With no username and no password both go as null, which makes the native call use the
            // current user's credentials; otherwise a null password is sent as an empty string.
            var user = string.IsNullOrWhiteSpace(username) ? null : username;
            var pass = user == null && string.IsNullOrEmpty(password) ? null : password ?? "";

            // Run the WNet call on a worker thread so the request times out gracefully and never gets
            // stuck waiting indefinitely on a SMB session establishment.
            int result = 0;
            bool finished;
            try
            {
                var addTask = Task.Run(() =>
                {
                    // The native call gets its own copy of the struct.
                    var nr = netResource;
                    return WNetAddConnection2(ref nr, pass, user, 0);
                });

                // On timeout, the worker keeps running and may still connect later. Its result is
                // discarded.
                finished = addTask.Wait(timeout);
                if (finished)
                {
                    result = addTask.Result;
                }
            }
            catch (Exception ex)
            {
                Shared.Logger?.Error("NetworkShare.Connect to " + shareRoot + " threw: " + ex.Message);
                // If the call throws, the error is classified by whether a username was given.
                return new ConnectResult
                {
                    Success = false,
                    ErrorType = string.IsNullOrWhiteSpace(username) ? "PATH_NOT_FOUND" : "AUTH_FAILED",
                    ErrorMessage = string.IsNullOrWhiteSpace(username)
                        ? "Image file share " + shareRoot + " is not accessible."
                        : "Failed to access " + shareRoot + " with the supplied credentials."
                };
            }

            // A timeout always reports PATH_NOT_FOUND and leaves Code at 0.
            if (!finished)
            {
                Shared.Logger?.Error($"NetworkShare.Connect to {shareRoot} timed out after {timeout.TotalSeconds:0}s.");
                return new ConnectResult
                {
                    Success = false,
                    ErrorType = "PATH_NOT_FOUND",
                    ErrorMessage = $"Timed out connecting to {shareRoot} after {timeout.TotalSeconds:0} seconds."
                };
            }

            if (result == NO_ERROR)
            {
                // Share established — the path is reachable and the supplied credentials are valid (the call
                // either succeeded with the given user account, or the current user already has access).
                return new ConnectResult { Success = true, Code = NO_ERROR };
            }

            // Logon-type codes map to AUTH_FAILED only when a username was supplied. Without one,
            // they read as an inaccessible share. Every other code, unknown ones included, maps to
            // PATH_NOT_FOUND.
            var hasCreds = !string.IsNullOrWhiteSpace(username);

            string errorType;
            switch (result)
            {
                case ERROR_ACCESS_DENIED:
                case ERROR_INVALID_PASSWORD:
                case ERROR_SESSION_CREDENTIAL_CONFLICT:
                case ERROR_LOGON_FAILURE:
                    errorType = hasCreds ? "AUTH_FAILED" : "PATH_NOT_FOUND";
                    break;

                case ERROR_NETWORK_UNREACHABLE:
                case ERROR_BAD_NET_NAME:
                case ERROR_BAD_NETPATH:
                case ERROR_NO_NET_OR_BAD_PATH:
                default:
                    errorType = "PATH_NOT_FOUND";
                    break;
            }

            Shared.Logger?.Error($"NetworkShare.Connect to {shareRoot} failed (Win32 code {result}) -> {errorType}.");

            return new ConnectResult
            {
                Success = false,
                Code = result,
                ErrorType = errorType,
                ErrorMessage = errorType == "AUTH_FAILED"
                    ? "Failed to access " + shareRoot + " with the supplied credentials."
                    : "Image file share " + shareRoot + " is not accessible."
            };
        }

        /// <summary>
        /// Best-effort removal of a share-level SMB session that Connect established.
        /// </summary>
        internal static void Disconnect(string? shareRoot)
        {
            // Does nothing for a null or empty root.
            if (string.IsNullOrEmpty(shareRoot))
            {
                return;
            }

            try
            {
                // Return codes are ignored, so a session that is already gone is not reported.
                WNetCancelConnection2(shareRoot!, 0, true);
                WNetCancelConnection2(GetServerRoot(shareRoot!), 0, true);
            }
            catch (Exception ex)
            {
                Shared.Logger?.Error("NetworkShare.Disconnect " + shareRoot + ": " + ex.Message);
            }
        }
    }
}
