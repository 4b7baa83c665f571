// Stand-in for: System.DirectoryServices.DirectorySearcher, SearchResultCollection and SearchResult
// (System.DirectoryServices package), with the members LDAPService calls: new
// DirectorySearcher(entry), Filter, PropertyNamesOnly, PropertiesToLoad, PageSize, FindAll(),
// SearchResult.GetDirectoryEntry() and Dispose (the connection is the entry's to close). The search
// is a subtree search under the entry, sent to the server through System.DirectoryServices.Protocols,
// paged when PageSize is above zero. Active Directory names in the filter and in PropertiesToLoad are
// mapped onto slapd's schemas first (Internal/AdSchemaMap.cs).
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.DirectoryServices.Internal;

namespace System.DirectoryServices
{
    public class DirectorySearcher : IDisposable
    {
        private readonly DirectoryEntry _searchRoot;

        public DirectorySearcher(DirectoryEntry searchRoot)
        {
            _searchRoot = searchRoot;
        }

        public string Filter { get; set; } = "(objectClass=*)";

        public bool PropertyNamesOnly { get; set; }

        public StringCollection PropertiesToLoad { get; } = new StringCollection();

        public int PageSize { get; set; }

        public SearchResultCollection FindAll()
        {
            LdapSession session = _searchRoot.Session;
            var attributes = new List<string>();
            foreach (string p in PropertiesToLoad)
            {
                attributes.Add(AdSchemaMap.ToLdapAttribute(p));
            }

            string filter = AdSchemaMap.ToLdapFilter(string.IsNullOrWhiteSpace(Filter) ? "(objectClass=*)" : Filter);
            var results = new List<SearchResult>();
            foreach (string dn in session.Search(_searchRoot.DN, filter, attributes.ToArray(), PropertyNamesOnly, PageSize))
            {
                results.Add(new SearchResult(session, dn));
            }

            return new SearchResultCollection(results);
        }

        public void Dispose()
        {
        }
    }

    public class SearchResultCollection : IEnumerable, IDisposable
    {
        private readonly List<SearchResult> _results;

        internal SearchResultCollection(List<SearchResult> results)
        {
            _results = results;
        }

        public IEnumerator GetEnumerator()
        {
            return _results.GetEnumerator();
        }

        public void Dispose()
        {
            _results.Clear();
        }
    }

    public class SearchResult
    {
        private readonly LdapSession _session;
        private readonly string _dn;

        internal SearchResult(LdapSession session, string dn)
        {
            _session = session;
            _dn = dn;
        }

        /// <summary>A new entry for the found object, on the same connection and credentials.</summary>
        public DirectoryEntry GetDirectoryEntry()
        {
            return new DirectoryEntry(_session, _dn);
        }
    }
}
