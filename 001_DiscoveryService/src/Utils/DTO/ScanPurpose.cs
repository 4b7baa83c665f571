/*
 * Holds the reasons for a scan as string constants. PING_AVAILABLE_ASSET's text equals the work
 * type of the same name in CommandWorkType.
 */
using System;

namespace DiscoveryService.Utils.DTO
{
    class ScanPurpose
    {
        internal const String SCAN_NOW_ASSET = "scan_now_asset";
        internal const String SCAN_NEW_ASSET = "scan_new_asset";
        internal const String UPDATE_EXISTING_ASSET = "update_existing_asset";
        internal const String PING_AVAILABLE_ASSET = "ping_available_asset";
        internal const String SERVICE_DISCOVERY = "service_discovery";
    }
}
