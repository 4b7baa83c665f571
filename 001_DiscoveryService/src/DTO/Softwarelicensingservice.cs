/*
 * Holds one licensing-service record as public string fields, plus a list property that lets the
 * same type wrap a collection of records. The fields have no initializers, so absent values read
 * as null. It shares many member names with Softwarelicensingproduct, but neither type derives
 * from the other, so values must be copied member by member.
 */
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
    public class Softwarelicensingservice
    {
        public string version;

        
        public string keymanagementservicemachine;

        
        public string iskeymanagementservicemachine;

        
        public string vlactivationinterval;

        
        public string vlrenewalinterval;
        /// <summary>
        /// Declared between scalar fields, yet it is the only property; it is null until assigned.
        /// </summary>
        public List<Softwarelicensingservice> SoftwareLicensingService { get; set; }


        
        public string keymanagementservicecurrentcount;

        
        public string requiredclientcount;

        
        public string keymanagementserviceproductkeyid;

        
        public string discoveredkeymanagementservicemachinename;

        
        public string discoveredkeymanagementservicemachineport;

        
        public string policycacherefreshrequired;

        
        public string clientmachineid;

        
        /// <summary>
        /// The rearm count is text, so any numeric use first needs a parse that copes with null.
        /// </summary>
        public string remainingwindowsrearmcount;

        
        /// <summary>
        /// The port is held as a string, so converting it to a number must allow for null or
        /// non-numeric text.
        /// </summary>
        public string keymanagementservicelisteningport;

        
        public string keymanagementservicednspublishing;

        
        public string keymanagementservicelowpriority;

        
        public string keymanagementservicehostcaching;

        
        public string keymanagementserviceunlicensedrequests;

        
        public string keymanagementservicelicensedrequests;

        
        public string keymanagementserviceoobgracerequests;

        
        public string keymanagementserviceootgracerequests;

        
        public string keymanagementservicenongenuinegracerequests;

        
        public string keymanagementservicetotalrequests;

        
        public string keymanagementservicefailedrequests;

        
        public string keymanagementservicenotificationrequests;

        
        public string tokenactivationilid;

        
        public string tokenactivationilvid;

        
        public string tokenactivationgrantnumber;

        
        public string tokenactivationcertificatethumbprint;

        
        public string tokenactivationadditionalinfo;

        
        public string keymanagementserviceactivationdisabled;

        
        public string oa3xoriginalproductkey;
    }
}
