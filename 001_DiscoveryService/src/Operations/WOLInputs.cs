namespace DiscoveryService.Operations
{
    //this needs to be the same as in server
    public enum WOLStatus
    {
        REQUESTED,
        INITIATED,
        SUCCESS,
        FAILED,
    }

    //this needs to be the same as in server
    public enum WOLCommandStatus
    {
        /// <summary>
        /// Values are ordinals starting at 0 and are stored as int, so reordering or inserting
        /// members changes the stored codes.
        /// </summary>
        UNDEFINED,
        RECEIVED,
        INPROGRESS,
        EXECUTED,
        WAIT_PING,
        SUCCESS,
        SERVER_SEND_FAIL,
        FAILED,
    }

    // The WOLCommand.status that each step of the wake-on-LAN state machine stores.
    internal static class CommandResult
    {
        internal const int WOL_EXECUTED = (int)WOLCommandStatus.EXECUTED;
        internal const int WOL_PINGING = (int)WOLCommandStatus.WAIT_PING;
        internal const int WOL_SERVER_SEND_SUCCESS = (int)WOLCommandStatus.SUCCESS;
        internal const int WOL_SERVER_SEND_FAIL = (int)WOLCommandStatus.SERVER_SEND_FAIL;
        /// <summary>
        /// A successful server send followed by a failed ping is stored as FAILED.
        /// </summary>
        internal const int WOL_SERVER_SEND_SUCCESS_PING_FAIL = (int)WOLCommandStatus.FAILED;
    }
}
