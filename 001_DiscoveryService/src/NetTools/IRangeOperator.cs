/*
 * An IP address collection that can also test whether it contains a whole range.
 */
using System.Collections.Generic;
using System.Net;

namespace NetTools
{
    internal interface IRangeOperator : ICollection<IPAddress>
    {
        bool Contains(IPAddressRange range);
    }
}
