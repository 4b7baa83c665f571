namespace PollerUI.DTO
{
    /// <summary>
    /// These values are stored as integers in WOLCommand.status, so renumbering them changes how
    /// existing rows read back.
    /// </summary>
    public enum WOLCommandStatus
    {
        UNDEFINED = 0, // UNDEFINED
        RECEIVED = 1, //Received
        INPROGRESS = 2, // Progress
        EXECUTED = 3, // Executed
        WAIT_PING = 4, // Wait Ping
        SUCCESS = 5, // Success
        SERVER_SEND_FAIL = 6, // Server Send Fail
        FAILED = 7, // Failed
    }
}
