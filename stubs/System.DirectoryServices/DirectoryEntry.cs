// Stand-in for: System.DirectoryServices.DirectoryEntry (System.DirectoryServices package), with the
// members LDAPService calls: the (path, username, password) constructor, AuthenticationType, Name,
// Parent, Properties and Dispose. The path is an ADSI LDAP path,
// "LDAP://server[:port][/distinguished name]"; with no distinguished name the entry is the server's
// default naming context, as in ADSI.
using System.DirectoryServices.Internal;

namespace System.DirectoryServices
{
    public class DirectoryEntry : IDisposable
    {
        private readonly string _path;
        private LdapSession _session;
        private string _dn;
        private PropertyCollection _properties;
        private readonly bool _ownsSession;

        public DirectoryEntry(string path, string username, string password)
        {
            _path = path;
            _ownsSession = true;
            Username = username;
            Password = password;
        }

        internal DirectoryEntry(LdapSession session, string dn)
        {
            _session = session;
            _dn = dn;
            _path = session.PathOf(dn);
            Username = session.Username;
            Password = session.Password;
            AuthenticationType = session.AuthenticationType;
        }

        internal string Username { get; }

        internal string Password { get; }

        public AuthenticationTypes AuthenticationType { get; set; }

        /// <summary>The relative name of the entry, the first part of its distinguished name ("CN=HOST01").</summary>
        public string Name => DistinguishedName.FirstRdn(DN);

        /// <summary>The entry that holds this one (its distinguished name less the first part).</summary>
        public DirectoryEntry Parent => new DirectoryEntry(Session, DistinguishedName.ParentOf(DN));

        /// <summary>The entry's attributes, read from the server the first time they are asked for.</summary>
        public PropertyCollection Properties => _properties ??= new PropertyCollection(Session.ReadEntry(DN), DN);

        internal LdapSession Session => _session ??= LdapSession.Open(_path, Username, Password, AuthenticationType);

        internal string DN => _dn ??= Session.BaseDn;

        /// <summary>Closes the connection this entry opened; entries found through it share it and leave it open.</summary>
        public void Dispose()
        {
            if (_ownsSession)
            {
                _session?.Dispose();
            }
        }
    }
}
