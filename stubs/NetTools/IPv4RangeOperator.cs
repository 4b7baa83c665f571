// Stand-in for: the IPv4 range operator of the NetTools address-range library (not served here).
// RangeOperatorFactory (src/NetTools/IPv6RangeOperator.cs) creates it for InterNetwork ranges;
// it is the IPv4 twin of src/NetTools/IPv6RangeOperator.cs, over 32-bit unsigned integers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;

namespace NetTools
{
    internal class IPv4RangeOperator : IRangeOperator
    {
        private uint Begin { get; }
        private uint End { get; }

        public IPv4RangeOperator(IPAddressRange range)
        {
            Begin = ToUInt32(range.Begin);
            End = ToUInt32(range.End);
        }

        public bool Contains(IPAddress ipaddress)
        {
            if (ipaddress == null || ipaddress.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            {
                return false;
            }

            uint value = ToUInt32(ipaddress);
            return Begin <= value && value <= End;
        }

        public bool Contains(IPAddressRange range)
        {
            if (range.Begin.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork
                || range.End.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            {
                return false;
            }

            return Begin <= ToUInt32(range.Begin) && ToUInt32(range.End) <= End;
        }

        public IEnumerator<IPAddress> GetEnumerator()
        {
            // A long counter, so that a range ending at 255.255.255.255 stops instead of wrapping.
            for (long i = Begin; i <= End; i++)
            {
                yield return FromUInt32((uint)i);
            }
        }

        /// <summary>At most 2^32 addresses; a span above int.MaxValue throws OverflowException.</summary>
        int ICollection<IPAddress>.Count => checked((int)((long)End - Begin + 1L));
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

        private static uint ToUInt32(IPAddress address)
        {
            byte[] b = address.GetAddressBytes();
            return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
        }

        private static IPAddress FromUInt32(uint value)
        {
            return new IPAddress(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });
        }
    }
}
