/*
 * Win32 impersonation levels, numbered 0 to 3 in declared order.
 */
namespace DiscoveryService.Utils
{
    internal enum SECURITY_IMPERSONATION_LEVEL
    {
        SecurityAnonymous,
        SecurityIdentification,
        SecurityImpersonation,
        SecurityDelegation
    }
}
