// Stand-in for: System.Management.ManagementObjectCollection (System.Management package): what
// ManagementObjectSearcher.Get() and ManagementClass.GetInstances() return; the service only
// enumerates it with foreach.
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementBaseObject> _items;

        internal ManagementObjectCollection(IEnumerable<ManagementBaseObject> items)
        {
            _items = new List<ManagementBaseObject>(items);
        }

        public IEnumerator<ManagementBaseObject> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }
    }
}
