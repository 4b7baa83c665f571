// Stand-in for: System.Management.ManagementObjectSearcher (System.Management package), with the
// constructors WMIUtil and SysUtility call: (string query), (string scope, string query) and
// (ObjectQuery query). Get() runs the WQL SELECT against this machine (see Internal/LocalWmi.cs).
using System.Management.Internal;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private readonly ScopePath _scope;
        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
            : this(ScopePath.Default, queryString)
        {
        }

        public ManagementObjectSearcher(ObjectQuery query)
            : this(ScopePath.Default, query?.QueryString)
        {
        }

        public ManagementObjectSearcher(string scope, string queryString)
            : this(ScopePath.Parse(scope), queryString)
        {
        }

        private ManagementObjectSearcher(ScopePath scope, string queryString)
        {
            _scope = scope;
            _query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            _scope.EnsureReachable();
            WqlQuery query = WqlQuery.Parse(_query);
            return new ManagementObjectCollection(LocalWmi.Select(_scope.Namespace, query));
        }
    }
}
