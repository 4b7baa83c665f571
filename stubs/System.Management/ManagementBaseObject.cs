// Stand-in for: System.Management.ManagementBaseObject, ManagementObject, PropertyData and
// PropertyDataCollection (System.Management package), with the members the service calls: the
// indexer (get in WMIUtil/SysUtility, set on method parameters), Properties with Name/Value
// (WMIUtil.GetList), GetMethodParameters and InvokeMethod (SysUtility.AddDNSEntry/RemoveDNSEntry).
using System.Collections;
using System.Collections.Generic;
using System.Management.Internal;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly List<PropertyData> _properties;

        internal ManagementBaseObject(string className, IEnumerable<KeyValuePair<string, object>> properties)
        {
            ClassName = className;
            _properties = new List<PropertyData>();
            foreach (KeyValuePair<string, object> p in properties)
            {
                _properties.Add(new PropertyData(p.Key, p.Value));
            }
        }

        internal string ClassName { get; }

        public PropertyDataCollection Properties => new PropertyDataCollection(_properties);

        /// <summary>
        /// The value of a property, the name matched without regard to case as WMI does. A
        /// property the object does not have gives ManagementException "Not found".
        /// </summary>
        public object this[string propertyName]
        {
            get => Find(propertyName).Value;
            set => Find(propertyName).Value = value;
        }

        internal PropertyData Find(string propertyName)
        {
            foreach (PropertyData p in _properties)
            {
                if (string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    return p;
                }
            }

            throw new ManagementException("Not found");
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(string className, IEnumerable<KeyValuePair<string, object>> properties, object instanceKey)
            : base(className, properties)
        {
            InstanceKey = instanceKey;
        }

        /// <summary>What the local provider needs to find this instance again (an interface name, ...).</summary>
        internal object InstanceKey { get; }

        /// <summary>An object holding the method's input parameters, each null until set.</summary>
        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return LocalWmi.GetMethodParameters(ClassName, methodName);
        }

        /// <summary>Runs the method on this machine and returns its output parameters (ReturnValue, ...).</summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            return LocalWmi.InvokeMethod(this, methodName, inParameters);
        }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; set; }
    }

    public class PropertyDataCollection : IEnumerable
    {
        private readonly List<PropertyData> _items;

        internal PropertyDataCollection(List<PropertyData> items)
        {
            _items = items;
        }

        public IEnumerator<PropertyData> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
