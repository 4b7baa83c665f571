/*
 * Holds one user-account record, with the Win32_UserAccount list able to wrap several records of
 * the same type.
 */
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
    public class Win32UserAccount
    {
        public List<Win32UserAccount> Win32_UserAccount { get; set; }
        // Properties
            #region Properties
        public string accounttype;
        /// <summary>
        /// These are public fields without initializers, so they start as null rather than as an
        /// empty string, unlike the property-based records. Readers need null checks.
        /// </summary>
        public string caption;
        public string description;
        public string disabled;
        public string domain;
        public string fullname;
        public string installdate;
        public string localaccount;
        public string lockout;
        public string name;
        public string passwordchangeable;
        public string passwordexpires;
        public string passwordrequired;
        public string sid;
        public string sidtype;
        public string status;
            #endregion
    }

}
