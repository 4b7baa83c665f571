/*
 * Win32 token kinds; primary is 1, and impersonation follows as 2.
 */
namespace DiscoveryService.Utils
{
    internal enum TOKEN_TYPE
    {
        TokenPrimary = 1,
        TokenImpersonation
    }
}
