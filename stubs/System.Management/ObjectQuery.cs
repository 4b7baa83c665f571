// Stand-in for: System.Management.ObjectQuery and SelectQuery (System.Management package), as
// SysUtility.GetDomainName uses them: new SelectQuery("Win32_ComputerSystem") handed to a
// ManagementObjectSearcher.
namespace System.Management
{
    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        internal string QueryString { get; }
    }

    public class SelectQuery : ObjectQuery
    {
        /// <summary>
        /// Takes either a whole WQL SELECT statement or a bare class name; a class name stands for
        /// "select * from" that class.
        /// </summary>
        public SelectQuery(string queryOrClassName) : base(ToQuery(queryOrClassName))
        {
        }

        private static string ToQuery(string queryOrClassName)
        {
            string text = (queryOrClassName ?? string.Empty).Trim();
            if (text.StartsWith("select", StringComparison.OrdinalIgnoreCase)
                && (text.Length == 6 || char.IsWhiteSpace(text[6])))
            {
                return text;
            }

            return "select * from " + text;
        }
    }
}
