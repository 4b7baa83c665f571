/*
 * Holds a custom date-time pattern that uses a 12-hour clock with an AM/PM marker.
 */
using System;

namespace DiscoveryService.Utils
{
    class DateFormat
    {
        internal const String FORMAT = "ddd, MMM dd,yyyy hh:mm tt";
    }
}
