// Stand-in for: the byte helpers of the NetTools address-range library (not served here).
// RangeOperatorFactory (src/NetTools/IPv6RangeOperator.cs) calls Bits.GtECore(end, begin) to
// check a range's order; IPAddressRange.Parse uses the mask helpers.
using System;

namespace NetTools
{
    internal static class Bits
    {
        /// <summary>
        /// True when the big-endian number in <paramref name="a"/> is greater than or equal to
        /// the one in <paramref name="b"/>. Both must have the same length.
        /// </summary>
        public static bool GtECore(byte[] a, byte[] b)
        {
            if (a == null) throw new ArgumentNullException(nameof(a));
            if (b == null) throw new ArgumentNullException(nameof(b));
            if (a.Length != b.Length)
            {
                throw new ArgumentException("Both byte arrays must have the same length.");
            }

            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return a[i] > b[i];
                }
            }

            return true;
        }

        /// <summary>A mask of <paramref name="byteCount"/> bytes whose first <paramref name="prefixLength"/> bits are one.</summary>
        public static byte[] PrefixMask(int byteCount, int prefixLength)
        {
            if (prefixLength < 0 || prefixLength > byteCount * 8)
            {
                throw new ArgumentOutOfRangeException(nameof(prefixLength));
            }

            byte[] mask = new byte[byteCount];
            for (int i = 0; i < byteCount; i++)
            {
                int bitsHere = Math.Clamp(prefixLength - i * 8, 0, 8);
                mask[i] = (byte)(0xFF << (8 - bitsHere));
            }

            return mask;
        }

        /// <summary>
        /// The number of leading one bits of a mask. A mask with a one bit after a zero bit is no
        /// mask, and gives a FormatException.
        /// </summary>
        public static int MaskLength(byte[] mask)
        {
            int length = 0;
            bool zeroSeen = false;
            foreach (byte b in mask)
            {
                for (int bit = 7; bit >= 0; bit--)
                {
                    bool one = (b & (1 << bit)) != 0;
                    if (one && zeroSeen)
                    {
                        throw new FormatException("Not a valid subnet mask: its one bits are not contiguous.");
                    }

                    if (one)
                    {
                        length++;
                    }
                    else
                    {
                        zeroSeen = true;
                    }
                }
            }

            return length;
        }

        public static byte[] And(byte[] a, byte[] b)
        {
            byte[] result = new byte[a.Length];
            for (int i = 0; i < a.Length; i++) result[i] = (byte)(a[i] & b[i]);
            return result;
        }

        public static byte[] Or(byte[] a, byte[] b)
        {
            byte[] result = new byte[a.Length];
            for (int i = 0; i < a.Length; i++) result[i] = (byte)(a[i] | b[i]);
            return result;
        }

        public static byte[] Not(byte[] a)
        {
            byte[] result = new byte[a.Length];
            for (int i = 0; i < a.Length; i++) result[i] = (byte)~a[i];
            return result;
        }
    }
}
