/*
 * Holds the work-type names of commands as exact string constants. PING_AVAILABLE_ASSET has the
 * same text as the constant of that name in ScanPurpose.
 */
using System;

namespace DiscoveryService.Utils.DTO
{
    class CommandWorkType
    {
        internal const String SINGLE_ASSET_SCAN = "single_asset_scan";
        internal const String SCAN_EXISTING_ASSET = "scan_existing_asset";
        internal const String UPDATE_CONFIG = "update_config";
        internal const String PING_AVAILABLE_ASSET = "ping_available_asset";
        internal const String POLLER_PATCH_DATA_SYNC = "poller_patch_data_sync";
        internal const String UPGRADE_POLLER = "upgrade_poller";
        internal const String UPLOAD_LOG = "upload_log";
    }
}
