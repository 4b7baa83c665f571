// Stand-in for: System.Management.InvokeMethodOptions (System.Management package). The service only
// passes null for it (SysUtility: InvokeMethod("SetDNSServerSearchOrder", parameters, null) on an adapter).
namespace System.Management
{
    public class InvokeMethodOptions
    {
    }
}
