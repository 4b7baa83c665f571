/*
 * Holds one licensing-product record as public string fields, and through the list property can
 * also act as a wrapper carrying many such records. Every data member is a field with no
 * initializer, so any value not supplied stays null rather than empty, and callers must null-check
 * before use. Counts, intervals, ports and dates are all kept as text, which leaves parsing and
 * validation to the consumer.
 */
using System.Collections.Generic;

namespace DiscoveryService.DTO
{
    public class Softwarelicensingproduct
    {
        public string id;
        public string name;
        public string description;
        public string applicationid;

        
        /// <summary>
        /// The only property in the type. It has no initializer, so it is null until assigned, and
        /// each contained element carries its own copy of this member as well.
        /// </summary>
        public List<Softwarelicensingproduct> SoftwareLicensingProduct { get; set; }


       
        public string processorurl;

        
        public string machineurl;

        
        public string productkeyurl;

        
        public string uselicenseurl;

        
        public string licensestatus;

        
        public string licensestatusreason;

        
        /// <summary>
        /// Remaining grace time is text, not a number or TimeSpan, so converting it needs a parse
        /// that copes with null or non-numeric input.
        /// </summary>
        public string graceperiodremaining;

        
        public string evaluationenddate;

        
        public string offlineinstallationid;

        
        public string partialproductkey;

        
        public string productkeyid;

        
        public string licensefamily;

        
        public string licensedependson;

        
        public string licenseisaddon;

        
        public string vlactivationinterval;

        
        public string vlrenewalinterval;

        
        public string keymanagementserviceproductkeyid;

        
        public string keymanagementservicemachine;

        
        public string keymanagementserviceport;

        
        public string discoveredkeymanagementservicemachinename;

        
        public string discoveredkeymanagementservicemachineport;

        
        public string iskeymanagementservicemachine;

        
        /// <summary>
        /// The counters from here through the request totals are strings, so summing or comparing
        /// them needs parsing first; an ordinal string comparison would put "9" after "10".
        /// </summary>
        public string keymanagementservicecurrentcount;

        
        public string requiredclientcount;

        
        public string keymanagementserviceunlicensedrequests;

        
        public string keymanagementservicelicensedrequests;

        
        public string keymanagementserviceoobgracerequests;

        
        public string keymanagementserviceootgracerequests;

        
        public string keymanagementservicenongenuinegracerequests;

        
        public string keymanagementservicetotalrequests;

        
        public string keymanagementservicefailedrequests;

        
        public string keymanagementservicenotificationrequests;

        
        public string genuinestatus;

        
        public string extendedgrace;

        
        public string tokenactivationilid;

        
        public string tokenactivationilvid;

        
        public string tokenactivationgrantnumber;

        
        public string tokenactivationcertificatethumbprint;

        
        public string tokenactivationadditionalinfo;

        
        public string trustedtime;
    }
}
