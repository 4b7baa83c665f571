// Stand-in for: System.DirectoryServices.PropertyCollection and PropertyValueCollection
// (System.DirectoryServices package): LDAPService reads entry.Properties["dNSHostName"][0]. An
// attribute the entry lacks gives an empty collection, whose [0] throws
// ArgumentOutOfRangeException, as in ADSI. The Active Directory names are read from what slapd
// holds (Internal/AdSchemaMap.cs): dNSHostName from associatedDomain, name from the relative name.
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices.Internal;

namespace System.DirectoryServices
{
    public class PropertyCollection
    {
        private readonly Dictionary<string, List<object>> _attributes;
        private readonly string _dn;

        internal PropertyCollection(Dictionary<string, List<object>> attributes, string dn)
        {
            _attributes = attributes;
            _dn = dn;
        }

        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                return new PropertyValueCollection(AdSchemaMap.ReadProperty(_attributes, _dn, propertyName));
            }
        }
    }

    public class PropertyValueCollection : IEnumerable
    {
        private readonly List<object> _values;

        internal PropertyValueCollection(List<object> values)
        {
            _values = values ?? new List<object>();
        }

        public object this[int index] => _values[index];

        public IEnumerator GetEnumerator()
        {
            return _values.GetEnumerator();
        }
    }
}
