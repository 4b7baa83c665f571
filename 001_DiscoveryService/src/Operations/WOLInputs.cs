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
        UNDEFINED,
        RECEIVED,
        INPROGRESS,
        EXECUTED,
        WAIT_PING,
        SUCCESS,
        SERVER_SEND_FAIL,
        FAILED,
    }
}
