// Stand-in for: IPAddressRange, the NetTools address-range library (not served here). Only the
// members that 001_DiscoveryService calls are written, from its call sites:
// NetworkUtils.GetAllIpAddress parses "start-end" with IPAddressRange.Parse and lists the
// addresses with AsEnumerable(); src/NetTools/IPv6RangeOperator.cs and RangeOperatorFactory read
// Begin and End.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace NetTools
{
    /// <summary>
    /// An inclusive range of addresses of one family, Begin to End. The range is checked when it
    /// is made (same family, Begin not above End), and it enumerates its addresses in ascending
    /// order through the operator of its family.
    /// </summary>
    public class IPAddressRange : IEnumerable<IPAddress>
    {
        private readonly IRangeOperator _operator;

        public IPAddress Begin { get; }

        public IPAddress End { get; }

        public IPAddressRange(IPAddress begin, IPAddress end)
        {
            Begin = begin ?? throw new ArgumentNullException(nameof(begin));
            End = end ?? throw new ArgumentNullException(nameof(end));
            _operator = RangeOperatorFactory.Create(this);
        }

        /// <summary>
        /// Reads the forms an operator types:
        /// a single address ("10.0.0.5", "fe80::1"),
        /// a begin and end joined by '-' ("10.0.0.1-10.0.0.20", spaces around '-' allowed),
        /// an IPv4 begin with only the last octet after '-' ("10.0.0.1-20"),
        /// a prefix length after '/' ("10.0.0.0/24", "2001:db8::/120"),
        /// a mask after '/' ("10.0.0.0/255.255.255.0", "2001:db8::/ffff:ffff:ffff:ffff:ffff:ffff:ffff:ff00").
        /// The part after '/' is never an end address: a mask must be a run of one bits followed
        /// by zero bits, and anything else is a FormatException.
        /// </summary>
        public static IPAddressRange Parse(string ipRangeString)
        {
            if (ipRangeString == null)
            {
                throw new ArgumentNullException(nameof(ipRangeString));
            }

            string text = ipRangeString.Trim();
            if (text.Length == 0)
            {
                throw new FormatException("Unknown IP range string.");
            }

            int slash = text.IndexOf('/');
            if (slash >= 0)
            {
                IPAddress baseAddress = ParseAddress(text.Substring(0, slash));
                string maskText = text.Substring(slash + 1).Trim();
                int prefixLength = ReadPrefixLength(maskText, baseAddress.AddressFamily);
                return FromPrefix(baseAddress, prefixLength);
            }

            int dash = text.IndexOf('-');
            if (dash >= 0)
            {
                string beginText = text.Substring(0, dash).Trim();
                string endText = text.Substring(dash + 1).Trim();
                IPAddress begin = ParseAddress(beginText);
                IPAddress end;
                if (begin.AddressFamily == AddressFamily.InterNetwork
                    && byte.TryParse(endText, NumberStyles.None, CultureInfo.InvariantCulture, out byte lastOctet))
                {
                    byte[] endBytes = begin.GetAddressBytes();
                    endBytes[3] = lastOctet;
                    end = new IPAddress(endBytes);
                }
                else
                {
                    end = ParseAddress(endText);
                }

                return new IPAddressRange(begin, end);
            }

            IPAddress single = ParseAddress(text);
            return new IPAddressRange(single, single);
        }

        /// <summary>The addresses of the range, lowest first, produced as they are read.</summary>
        public IEnumerable<IPAddress> AsEnumerable()
        {
            return _operator;
        }

        public IEnumerator<IPAddress> GetEnumerator()
        {
            return _operator.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private static IPAddress ParseAddress(string text)
        {
            string trimmed = text.Trim();
            // IPAddress.TryParse also takes forms such as "10" or "10.1" (read as 0.0.0.10 and
            // 10.0.0.1); a range bound must be written out in full.
            bool looksIPv4 = trimmed.IndexOf(':') < 0;
            if (trimmed.Length == 0
                || !IPAddress.TryParse(trimmed, out IPAddress address)
                || (looksIPv4 && trimmed.Split('.').Length != 4))
            {
                throw new FormatException("Unknown IP address: \"" + text + "\".");
            }

            return address;
        }

        private static int ReadPrefixLength(string maskText, AddressFamily family)
        {
            int maxBits = family == AddressFamily.InterNetwork ? 32 : 128;
            if (int.TryParse(maskText, NumberStyles.None, CultureInfo.InvariantCulture, out int length))
            {
                if (length > maxBits)
                {
                    throw new FormatException("Prefix length " + length + " is longer than " + maxBits + " bits.");
                }

                return length;
            }

            IPAddress mask = ParseAddress(maskText);
            if (mask.AddressFamily != family)
            {
                throw new FormatException("The mask \"" + maskText + "\" is not of the address's family.");
            }

            return Bits.MaskLength(mask.GetAddressBytes());
        }

        private static IPAddressRange FromPrefix(IPAddress baseAddress, int prefixLength)
        {
            byte[] mask = Bits.PrefixMask(baseAddress.GetAddressBytes().Length, prefixLength);
            byte[] begin = Bits.And(baseAddress.GetAddressBytes(), mask);
            byte[] end = Bits.Or(begin, Bits.Not(mask));
            return new IPAddressRange(new IPAddress(begin), new IPAddress(end));
        }
    }
}
