// Part of the stand-in for System.DirectoryServices (see ../System.DirectoryServices.csproj):
// splits a distinguished name ("cn=HOST01,ou=Computers,dc=example,dc=local") into its relative
// names, minding backslash escapes and quoted values.
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace System.DirectoryServices.Internal
{
    internal static class DistinguishedName
    {
        public static List<string> Split(string dn)
        {
            var parts = new List<string>();
            if (string.IsNullOrWhiteSpace(dn))
            {
                return parts;
            }

            var current = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < dn.Length; i++)
            {
                char c = dn[i];
                if (c == '\\' && i + 1 < dn.Length)
                {
                    current.Append(c).Append(dn[++i]);
                }
                else if (c == '"')
                {
                    quoted = !quoted;
                    current.Append(c);
                }
                else if ((c == ',' || c == ';') && !quoted)
                {
                    parts.Add(current.ToString().Trim());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }

            parts.Add(current.ToString().Trim());
            return parts;
        }

        public static string FirstRdn(string dn)
        {
            List<string> parts = Split(dn);
            return parts.Count == 0 ? string.Empty : parts[0];
        }

        public static string ParentOf(string dn)
        {
            List<string> parts = Split(dn);
            return parts.Count <= 1 ? string.Empty : string.Join(",", parts.GetRange(1, parts.Count - 1));
        }

        /// <summary>An attribute value as written in a DN, with its escapes undone ("a\,b" gives "a,b").</summary>
        public static string Unescape(string value)
        {
            string text = value.Trim();
            if (text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"')
            {
                return text.Substring(1, text.Length - 2);
            }

            var bytes = new List<byte>();
            var sb = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\\' && i + 2 < text.Length && IsHex(text[i + 1]) && IsHex(text[i + 2]))
                {
                    bytes.Add(byte.Parse(text.Substring(i + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                    i += 2;
                    continue;
                }

                if (bytes.Count > 0)
                {
                    sb.Append(Encoding.UTF8.GetString(bytes.ToArray()));
                    bytes.Clear();
                }

                if (text[i] == '\\' && i + 1 < text.Length)
                {
                    sb.Append(text[++i]);
                }
                else
                {
                    sb.Append(text[i]);
                }
            }

            if (bytes.Count > 0)
            {
                sb.Append(Encoding.UTF8.GetString(bytes.ToArray()));
            }

            return sb.ToString();
        }

        private static bool IsHex(char c)
        {
            return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
        }
    }
}
