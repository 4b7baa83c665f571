using System;

namespace DiscoveryService.Utils
{
    class CommandStatus
    {
        internal const String IN_PROGRESS = "in_progress";
        internal const String SUCCESS = "success";
        internal const String FAILED = "failed";
        internal const String CANCELLED = "cancelled";
        internal const String RECEIVED = "received";
    }

    // The command states the service sends to the server (received, success, failed) and writes
    // to CommandState.txt (Completed, Failed).
    enum CommandState { received, success, failed, Completed, Failed }

    class CommandStatusToDisplay
    {
        internal const String IN_PROGRESS = "In Progress";
        internal const String COMPLETED = "Completed";
        internal const String FAILED = "Failed";
        internal const String STOPPING = "Stopping";
        /// <summary>
        /// The display text is "Stop", not "Stopped".
        /// </summary>
        internal const String STOPPED = "Stop";
    }
}
