// Part of the stand-in for System.DirectoryServices (see ../System.DirectoryServices.csproj): one
// bound LDAP connection (System.DirectoryServices.Protocols.LdapConnection) shared by an entry, its
// searches and the entries they return, as ADSI shares one connection per server and credentials.
//
// Binding. ADSI's AuthenticationTypes.Secure is a Negotiate bind with a Windows account name; slapd
// here has no Kerberos, so the same name and password are used for an LDAP simple bind:
//   - no user name: an anonymous bind;
//   - a distinguished name ("uid=scanner,ou=People,dc=example,dc=local"): bound as given;
//   - "scanner", "EXAMPLE\scanner" or "scanner@example.local": the account part is looked up
//     (uid or cn equal to it) under the server's naming contexts, and the one entry found is the
//     bind DN. No such entry, or a wrong password, fails as ADSI does when the logon fails.
// Failures are reported as ADSI reports them: COMException 0x8007052E (logon failure) for a
// refused bind, 0x8007203A ("The server is not operational") for a server that does not answer,
// and the LDAP error otherwise.
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace System.DirectoryServices.Internal
{
    internal sealed class LdapSession : IDisposable
    {
        private const int LdapInvalidCredentials = 49;
        private const int LdapServerDown = 81;

        private readonly LdapConnection _connection;
        private readonly string _server;
        private string _baseDn;

        private LdapSession(LdapConnection connection, string server, string baseDn, string username, string password, AuthenticationTypes authenticationType)
        {
            _connection = connection;
            _server = server;
            _baseDn = baseDn;
            Username = username;
            Password = password;
            AuthenticationType = authenticationType;
        }

        public string Username { get; }

        public string Password { get; }

        public AuthenticationTypes AuthenticationType { get; }

        /// <summary>The distinguished name in the path, or else the server's default naming context.</summary>
        public string BaseDn => _baseDn ??= NamingContexts().FirstOrDefault() ?? string.Empty;

        public void Dispose()
        {
            _connection.Dispose();
        }

        public string PathOf(string dn)
        {
            return "LDAP://" + (_server ?? string.Empty) + (string.IsNullOrEmpty(dn) ? string.Empty : (_server == null ? dn : "/" + dn));
        }

        /// <summary>Connects and binds for an ADSI path "LDAP://server[:port][/dn]" (or "LDAP://dn").</summary>
        public static LdapSession Open(string path, string username, string password, AuthenticationTypes authenticationType)
        {
            (string server, string dn) = ParsePath(path);
            LdapConnection connection = Connect(server);
            try
            {
                if (string.IsNullOrEmpty(username))
                {
                    connection.AuthType = AuthType.Anonymous;
                    connection.Bind();
                }
                else
                {
                    string bindDn = username.Contains('=') ? username : FindAccount(connection, username, dn);
                    if (bindDn == null)
                    {
                        throw LogonFailure();
                    }

                    connection.AuthType = AuthType.Basic;
                    connection.Bind(new NetworkCredential(bindDn, password ?? string.Empty));
                }
            }
            catch (LdapException ex)
            {
                connection.Dispose();
                throw Translate(ex);
            }
            catch
            {
                connection.Dispose();
                throw;
            }

            return new LdapSession(connection, server, string.IsNullOrEmpty(dn) ? null : dn, username, password, authenticationType);
        }

        /// <summary>The distinguished names of the entries under baseDn (subtree) that match the filter.</summary>
        public List<string> Search(string baseDn, string filter, string[] attributes, bool typesOnly, int pageSize)
        {
            var found = new List<string>();
            var request = new SearchRequest(baseDn, filter, SearchScope.Subtree, attributes.Length == 0 ? null : attributes)
            {
                TypesOnly = typesOnly,
            };

            PageResultRequestControl paging = null;
            if (pageSize > 0)
            {
                paging = new PageResultRequestControl(pageSize);
                request.Controls.Add(paging);
            }

            while (true)
            {
                SearchResponse response = Send(request);
                foreach (SearchResultEntry entry in response.Entries)
                {
                    found.Add(entry.DistinguishedName);
                }

                if (paging == null)
                {
                    break;
                }

                PageResultResponseControl pageResponse = response.Controls.OfType<PageResultResponseControl>().FirstOrDefault();
                if (pageResponse == null || pageResponse.Cookie == null || pageResponse.Cookie.Length == 0)
                {
                    break;
                }

                paging.Cookie = pageResponse.Cookie;
            }

            return found;
        }

        /// <summary>All user attributes of one entry, by name (without regard to case).</summary>
        public Dictionary<string, List<object>> ReadEntry(string dn)
        {
            var request = new SearchRequest(dn, "(objectClass=*)", SearchScope.Base, null);
            SearchResponse response = Send(request);
            var attributes = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);
            foreach (SearchResultEntry entry in response.Entries)
            {
                foreach (DirectoryAttribute attribute in entry.Attributes.Values)
                {
                    var values = new List<object>();
                    for (int i = 0; i < attribute.Count; i++)
                    {
                        values.Add(attribute[i]);
                    }

                    attributes[attribute.Name] = values;
                }
            }

            return attributes;
        }

        private SearchResponse Send(SearchRequest request)
        {
            try
            {
                return (SearchResponse)_connection.SendRequest(request);
            }
            catch (DirectoryOperationException ex) when (ex.Response?.ResultCode == ResultCode.NoSuchObject)
            {
                // ADSI: "There is no such object on the server." (0x80072030)
                throw new COMException("There is no such object on the server.", unchecked((int)0x80072030));
            }
            catch (LdapException ex)
            {
                throw Translate(ex);
            }
        }

        private IEnumerable<string> NamingContexts()
        {
            return NamingContexts(_connection);
        }

        private static IEnumerable<string> NamingContexts(LdapConnection connection)
        {
            var request = new SearchRequest(string.Empty, "(objectClass=*)", SearchScope.Base, "defaultNamingContext", "namingContexts");
            var response = (SearchResponse)connection.SendRequest(request);
            var contexts = new List<string>();
            foreach (SearchResultEntry entry in response.Entries)
            {
                foreach (string name in new[] { "defaultNamingContext", "namingContexts" })
                {
                    DirectoryAttribute attribute = entry.Attributes[name];
                    if (attribute != null)
                    {
                        contexts.AddRange(attribute.GetValues(typeof(string)).Cast<string>());
                    }
                }
            }

            return contexts.Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Finds the one entry whose uid or cn is the account part of a Windows-style user name.</summary>
        private static string FindAccount(LdapConnection connection, string username, string pathDn)
        {
            string account = username;
            int backslash = account.IndexOf('\\');
            if (backslash >= 0)
            {
                account = account.Substring(backslash + 1);
            }

            int at = account.IndexOf('@');
            if (at >= 0)
            {
                account = account.Substring(0, at);
            }

            // Looked up before binding, so anonymously.
            connection.AuthType = AuthType.Anonymous;
            connection.Bind();

            var bases = new List<string>();
            if (!string.IsNullOrEmpty(pathDn))
            {
                bases.Add(pathDn);
            }

            bases.AddRange(NamingContexts(connection));
            string escaped = EscapeFilterValue(account);
            foreach (string searchBase in bases.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var request = new SearchRequest(searchBase, "(|(uid=" + escaped + ")(cn=" + escaped + "))", SearchScope.Subtree, "1.1");
                SearchResponse response;
                try
                {
                    response = (SearchResponse)connection.SendRequest(request);
                }
                catch (DirectoryOperationException ex) when (ex.Response?.ResultCode == ResultCode.NoSuchObject)
                {
                    continue;
                }

                if (response.Entries.Count == 1)
                {
                    return response.Entries[0].DistinguishedName;
                }
            }

            return null;
        }

        private static LdapConnection Connect(string server)
        {
            LdapDirectoryIdentifier identifier;
            if (string.IsNullOrEmpty(server))
            {
                identifier = new LdapDirectoryIdentifier((string)null);
            }
            else
            {
                string host = server;
                int port = 389;
                int colon = server.LastIndexOf(':');
                // "host:port", "[v6]:port"; a bare IPv6 address has more than one colon and no port.
                if ((colon > 0 && server.IndexOf(':') == colon) || (server.StartsWith("[", StringComparison.Ordinal) && colon > server.IndexOf(']')))
                {
                    host = server.Substring(0, colon).Trim('[', ']');
                    port = int.Parse(server.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture);
                }

                identifier = new LdapDirectoryIdentifier(host, port);
            }

            var connection = new LdapConnection(identifier);
            connection.SessionOptions.ProtocolVersion = 3;
            connection.SessionOptions.ReferralChasing = ReferralChasingOptions.None;
            connection.Timeout = TimeSpan.FromSeconds(30);
            return connection;
        }

        private static (string server, string dn) ParsePath(string path)
        {
            const string prefix = "LDAP://";
            string text = (path ?? string.Empty).Trim();
            if (!text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                // ADSI: "Unknown error (0x80005000)" for a path it cannot read.
                throw new COMException("Unknown error (0x80005000)", unchecked((int)0x80005000));
            }

            string rest = text.Substring(prefix.Length);
            int slash = rest.IndexOf('/');
            if (slash >= 0)
            {
                return (rest.Substring(0, slash), rest.Substring(slash + 1));
            }

            // "LDAP://dc=example,dc=local" names no server; "LDAP://server" names no entry.
            return rest.Contains('=') ? (null, rest) : (rest, null);
        }

        private static string EscapeFilterValue(string value)
        {
            var sb = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(value))
            {
                char c = (char)b;
                if (c == '*' || c == '(' || c == ')' || c == '\\' || b == 0 || b >= 0x80)
                {
                    sb.Append('\\').Append(b.ToString("x2", CultureInfo.InvariantCulture));
                }
                else
                {
                    sb.Append(c);
                }
            }

            return sb.ToString();
        }

        private static Exception Translate(LdapException ex)
        {
            switch (ex.ErrorCode)
            {
                case LdapInvalidCredentials:
                    return LogonFailure();
                case LdapServerDown:
                    return new COMException("The server is not operational.", unchecked((int)0x8007203A));
                default:
                    return ex;
            }
        }

        private static COMException LogonFailure()
        {
            // HRESULT_FROM_WIN32(ERROR_LOGON_FAILURE)
            return new COMException("The user name or password is incorrect.", unchecked((int)0x8007052E));
        }
    }
}
