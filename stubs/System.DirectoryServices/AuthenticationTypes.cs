// Stand-in for: System.DirectoryServices.AuthenticationTypes (System.DirectoryServices package).
// LDAPService sets AuthenticationTypes.Secure. On Windows that is a Negotiate (Kerberos/NTLM) bind;
// slapd here has no Kerberos, so this stand-in binds with the same user name and password by an
// LDAP simple bind for both values (see Internal/LdapSession.cs).
namespace System.DirectoryServices
{
    [Flags]
    public enum AuthenticationTypes
    {
        None = 0,
        Secure = 1,
    }
}
