// Stand-in for: the integer conversions of the NetTools address-range library (not served here).
// src/NetTools/IPv6RangeOperator.cs calls IPAddress.ToBigInteger() and BigInteger.ToIPv6Address().
using System;
using System.Net;
using System.Numerics;

namespace NetTools
{
    internal static class IPAddressExtensions
    {
        /// <summary>The address read as an unsigned big-endian number (32 bits for IPv4, 128 for IPv6).</summary>
        public static BigInteger ToBigInteger(this IPAddress address)
        {
            if (address == null) throw new ArgumentNullException(nameof(address));
            return new BigInteger(address.GetAddressBytes(), isUnsigned: true, isBigEndian: true);
        }

        /// <summary>The IPv6 address whose 128-bit number is <paramref name="value"/>.</summary>
        public static IPAddress ToIPv6Address(this BigInteger value)
        {
            if (value.Sign < 0 || value.GetBitLength() > 128)
            {
                throw new ArgumentOutOfRangeException(nameof(value), "An IPv6 address is a number from 0 to 2^128-1.");
            }

            byte[] bytes = new byte[16];
            byte[] significant = value.ToByteArray(isUnsigned: true, isBigEndian: true);
            // A zero value gives one byte, 0x00; the rest are written to the right end.
            Buffer.BlockCopy(significant, 0, bytes, 16 - significant.Length, significant.Length);
            return new IPAddress(bytes);
        }
    }
}
