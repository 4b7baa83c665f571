// Part of the stand-in for System.DirectoryServices (see ../System.DirectoryServices.csproj).
// Active Directory's computer objects have no place in the schemas Debian's slapd ships, so the
// test directory (stubs/ldap/setup-slapd.sh) holds them with the cosine schema, and this map turns
// what LDAPService asks in AD terms into the same question in slapd's terms:
//
//   AD                              slapd (cosine / core schema)
//   objectCategory=computer         objectClass=device
//   objectClass=computer            objectClass=device
//   objectCategory=<other>          objectClass=<other>       (AD's category is a class there too)
//   dNSHostName                     associatedDomain          (domainRelatedObject: "DNS host names
//                                                              associated with an object", RFC 4524)
//   name                            cn                        (read back as the value of the RDN)
//
// Filters are rewritten item by item ("(attr op value)"); other attributes pass through unchanged.
// Reading an entry's properties goes the other way: Properties["dNSHostName"] gives the entry's
// associatedDomain values and Properties["name"] the value of its relative name.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace System.DirectoryServices.Internal
{
    internal static class AdSchemaMap
    {
        private static readonly Dictionary<string, string> Attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["dNSHostName"] = "associatedDomain",
            ["name"] = "cn",
        };

        private static readonly Dictionary<string, string> Classes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["computer"] = "device",
        };

        // One filter item: "(" attribute [options] operator value ")"; a value holds no bare
        // parenthesis (RFC 4515 writes them as \28 and \29).
        private static readonly Regex Item = new Regex(
            @"\(\s*(?<attr>[A-Za-z][A-Za-z0-9-]*(?:;[A-Za-z0-9-]+)*)\s*(?<op>~=|>=|<=|=)(?<value>[^()]*)\)",
            RegexOptions.CultureInvariant);

        public static string ToLdapAttribute(string adName)
        {
            return Attributes.TryGetValue(adName, out string ldapName) ? ldapName : adName;
        }

        public static string ToLdapFilter(string adFilter)
        {
            return Item.Replace(adFilter, m =>
            {
                string attr = m.Groups["attr"].Value;
                string op = m.Groups["op"].Value;
                string value = m.Groups["value"].Value;

                bool isCategory = attr.Equals("objectCategory", StringComparison.OrdinalIgnoreCase);
                if (isCategory || attr.Equals("objectClass", StringComparison.OrdinalIgnoreCase))
                {
                    string className = value.Trim();
                    // AD also accepts the category's full DN, "CN=Computer,CN=Schema,...".
                    if (isCategory && className.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                    {
                        int comma = className.IndexOf(',');
                        className = comma < 0 ? className.Substring(3) : className.Substring(3, comma - 3);
                    }

                    if (Classes.TryGetValue(className, out string mapped))
                    {
                        className = mapped;
                    }

                    return "(objectClass" + op + className + ")";
                }

                return "(" + ToLdapAttribute(attr) + op + value + ")";
            });
        }

        /// <summary>The values of an AD property on an entry read from slapd; empty when it has none.</summary>
        public static List<object> ReadProperty(Dictionary<string, List<object>> attributes, string dn, string adName)
        {
            if (attributes.TryGetValue(adName, out List<object> values))
            {
                return values;
            }

            if (adName.Equals("name", StringComparison.OrdinalIgnoreCase))
            {
                string rdn = DistinguishedName.FirstRdn(dn);
                int eq = rdn.IndexOf('=');
                return eq < 0 ? new List<object>() : new List<object> { DistinguishedName.Unescape(rdn.Substring(eq + 1)) };
            }

            if (Attributes.TryGetValue(adName, out string ldapName) && attributes.TryGetValue(ldapName, out values))
            {
                return values;
            }

            return new List<object>();
        }
    }
}
