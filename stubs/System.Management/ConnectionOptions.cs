// Stand-in for: System.Management.ConnectionOptions (System.Management package). The service only
// passes null for it (WMIUtil: new ManagementScope(path, null)), so it has no members: local
// queries need no credentials and remote ones are not reached from here.
namespace System.Management
{
    public class ConnectionOptions
    {
    }
}
