// Stand-in for: System.Management.ManagementScope (System.Management package), as WMIUtil uses it:
// new ManagementScope(@"\\host\namespace", null) and Connect(). A scope on this machine connects;
// a scope on another host fails the way an unreachable WMI host does (COMException 0x800706BA,
// "The RPC server is unavailable"), since no WMI service can be reached from here.
using System.Management.Internal;

namespace System.Management
{
    public class ManagementScope
    {
        internal ScopePath ParsedPath { get; }

        public ManagementScope(string path, ConnectionOptions options)
        {
            // The options (credentials, impersonation) matter only for another host, which is not
            // reached from here.
            ParsedPath = ScopePath.Parse(path);
        }

        public void Connect()
        {
            ParsedPath.EnsureReachable();
        }
    }
}
