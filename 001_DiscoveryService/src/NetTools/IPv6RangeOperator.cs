/*
 * Treats an inclusive IP address range as a read-only collection. The IPv6 operator turns both
 * ends into BigInteger values, tests containment by comparing numbers and enumerates by counting
 * from Begin to End. Every member that would change the collection throws. RangeOperatorFactory
 * checks a range and then picks the IPv4 or IPv6 operator from the address family of Begin.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;

namespace NetTools
{
    internal class IPv6RangeOperator : IRangeOperator
    {
        /// <summary>
        /// Numeric forms of the range ends, fixed at construction; both bounds count as inside the
        /// range.
        /// </summary>
        private BigInteger Begin { get; }
        private BigInteger End { get; }

        public IPv6RangeOperator(IPAddressRange range)
        {
            Begin = range.Begin.ToBigInteger();
            End = range.End.ToBigInteger();
        }

        public bool Contains(IPAddress ipaddress)
        {
            BigInteger address = ipaddress.ToBigInteger();
            return Begin <= address && address <= End;
        }

        /// <summary>
        /// True only when the other range lies wholly inside this one; for example, ::10–::20
        /// contains ::12–::1f but not ::12–::21.
        /// </summary>
        public bool Contains(IPAddressRange range)
        {
            BigInteger rangeBegin = range.Begin.ToBigInteger();
            BigInteger rangeEnd = range.End.ToBigInteger();
            return Begin <= rangeBegin && rangeEnd <= End;
        }

        public IEnumerator<IPAddress> GetEnumerator()
        {
            for (BigInteger i = Begin; i <= End; i++)
            {
                yield return i.ToIPv6Address();
            }
        }

        /// <summary>
        /// End minus Begin plus one because both ends count; for example, ::1 to ::4 gives 4.
        /// </summary>
        int ICollection<IPAddress>.Count => (int)(End - Begin + 1L);
        bool ICollection<IPAddress>.IsReadOnly => true;

        void ICollection<IPAddress>.Add(IPAddress item)
        {
            throw new InvalidOperationException();
        }

        void ICollection<IPAddress>.Clear()
        {
            throw new InvalidOperationException();
        }

        bool ICollection<IPAddress>.Contains(IPAddress item)
        {
            return Contains(item);
        }

        /// <summary>
        /// Throws when the slots from arrayIndex to the end cannot hold every address; for example,
        /// a 10-element array at index 8 has room for 2, so a range of 3 fails.
        /// </summary>
        void ICollection<IPAddress>.CopyTo(IPAddress[] array, int arrayIndex)
        {
            if (array.Length - arrayIndex < ((ICollection<IPAddress>)this).Count)
            {
                throw new ArgumentException();
            }

            foreach (IPAddress item in this)
            {
                array[arrayIndex++] = item;
            }
        }

        bool ICollection<IPAddress>.Remove(IPAddress item)
        {
            throw new InvalidOperationException();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    internal static class RangeOperatorFactory
    {
        public static IRangeOperator Create(IPAddressRange range)
        {
            // Rejects a range whose ends are of different families, then requires
            // Bits.GtECore(end, begin) to hold on the raw bytes. An IPv4 Begin gets
            // IPv4RangeOperator; any other family gets the IPv6 one.
            if (range.Begin.AddressFamily != range.End.AddressFamily)
            {
                throw new InvalidOperationException("Both Begin and End properties must be of the same address family");
            }

            byte[] beginBytes = range.Begin.GetAddressBytes();
            byte[] endBytes = range.End.GetAddressBytes();
            if (!Bits.GtECore(endBytes, beginBytes))
            {
                throw new InvalidOperationException("Begin must be smaller than the End");
            }

            if (range.Begin.AddressFamily != AddressFamily.InterNetwork)
            {
                return new IPv6RangeOperator(range);
            }

            return new IPv4RangeOperator(range);
        }
    }
}
