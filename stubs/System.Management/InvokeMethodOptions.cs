// Stand-in for: System.Management.InvokeMethodOptions (System.Management package). The service only
// passes null for it (SysUtility: objMO1.InvokeMethod("SetDNSServerSearchOrder", dna, null)).
namespace System.Management
{
    public class InvokeMethodOptions
    {
    }
}
