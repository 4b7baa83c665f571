using Microsoft.Win32.SafeHandles;

namespace DiscoveryService.Wim
{
    /// <summary>
    /// Safe handle that owns a WIM object and
    /// closes it with WIMCloseHandle when released.
    /// </summary>
    public sealed class SafeWimHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafeWimHandle() : base(true)
        {
        }

        /// <summary>
        /// Returns true whatever WIMCloseHandle reports, so release is never flagged as failed.
        /// </summary>
        protected override bool ReleaseHandle()
        {
            WimApi.WIMCloseHandle(handle);
            return true;
        }
    }
}
