// Stand-in for: System.Management.ManagementClass (System.Management package), as SysUtility uses
// it: new ManagementClass("Win32_NetworkAdapterConfiguration").GetInstances().
using System.Collections.Generic;
using System.Management.Internal;

namespace System.Management
{
    public class ManagementClass : ManagementObject
    {
        private readonly ScopePath _scope;

        /// <summary>
        /// The path is a class name, optionally after a namespace path and a colon
        /// (@"\\host\root\cimv2:Win32_Service", @"root\cimv2:Win32_Service", "Win32_Service").
        /// </summary>
        public ManagementClass(string path)
            : this(SplitPath(path))
        {
        }

        private ManagementClass((ScopePath scope, string className) path)
            : base(path.className, new KeyValuePair<string, object>[0], null)
        {
            _scope = path.scope;
        }

        public ManagementObjectCollection GetInstances()
        {
            _scope.EnsureReachable();
            return new ManagementObjectCollection(LocalWmi.Select(_scope.Namespace, WqlQuery.SelectAll(ClassName)));
        }

        private static (ScopePath, string) SplitPath(string path)
        {
            string text = (path ?? string.Empty).Trim();
            int colon = text.LastIndexOf(':');
            if (colon < 0)
            {
                return (ScopePath.Default, text);
            }

            return (ScopePath.Parse(text.Substring(0, colon)), text.Substring(colon + 1).Trim());
        }
    }
}
