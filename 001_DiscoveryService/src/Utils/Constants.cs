/*
 * Holds shared string keys used in JSON payloads, plus a day count, a tenant folder name and
 * folder paths under the application's base directory. The fields are public static and not
 * readonly, so any code can reassign them at runtime. The three path properties are recomputed on
 * every read, so they reflect the current TENANT and base directory.
 */
using System;
using System.IO;

namespace DiscoveryService.Utils
{
	class Constants
	{
		// globals
		public static String AGENTID = "agentId";
		public static String AGENTVERSION = "agentVersion";
		public static String HOSTNAME = "hostName";
		public static String IPADDRESS = "ipAddress";
		public static String MACADDRESS = "macAddress";
		public static String DOMAINNAME = "domainName";
		public static String UUID = "uuid";
		public static String SOFTWAREUSAGELIST = "softwareUsageList";
		public static String CHASSISTYPE = "chasisType";
		public static String SERIALNUMBER = "serialNumber";
		public static String RESTTYPE = "type";
		public static String COMPONENTDATA = "componentsData";
		public static String DISCOVEREDCI = "discoveredCi";
		public static String COMMANDIDS = "commandIds";
		public static String PARTIAL_INSTALLED = "partiallyInstalled";
		public static String SUCCESS = "success";
		public static String RESULT_STRING = "result";
		public static String OSLICKEY = "oslicensekey";
		public static String OFFICELICKEY = "officelicensekey";
        public static String OFFICELICKEY_FALLBACK = "officelicensekey_fallback";
        public static String EXENAME = "exeName";
		public static String STARTTIME = "startTime";
		public static String ENDTIME = "endTime";
		public static String USAGECOUNT = "usageCount";
		public static String USAGEDURATION = "usageDuration";
		public static String LASTUSEDTIME = "lastUsedTime";
		public static String DISCOVERYTIMESTAMP = "discoveryTimestamp";
		public static String COMMANDRESULT = "commandResult";
        
        // Patch JSON Keys
		public static String PATCHDATA = "patchData";
        public static String REBOOTREQUIRED = "rebootRequired";
        public static String LASTREBOOT = "lastRebootTime";
        public static String REFRESH_RETRY_COUNT = "refreshRetryCount";
        public static String STARTUP_RETRY_COUNT = "startupRetryCount";
        public static String RETRY_COUNT = "retryCount";
        public static String INSTALLED_PATCHES = "installedPatches";
        public static String MISSING_PATCHES = "missingPatches";
        public static String PATCH_UUID = "patchUuid";
        public static String COMMAND_STATUS = "commandState";
        
        /// <summary>
        /// An integer setting, unlike the string keys around it.
        /// </summary>
        public static int FULLSCANDAYS = 14;
        public static String SUBNETMASK = "subnetMask";
        /// <summary>
        /// A folder name that PATCH_REPO_PATH places between the mirror folder and "patch_repo".
        /// </summary>
        public static String TENANT = "apolo";
        /// <summary>
        /// The "patchmirror" folder directly under the application's base directory.
        /// </summary>
        public static string PATCH_MIRROR => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "patchmirror");
        /// <summary>
        /// With base directory B this yields B\patchmirror\&lt;TENANT&gt;\patch_repo on Windows.
        /// Reassigning TENANT changes the result on the next read.
        /// </summary>
        public static string PATCH_REPO_PATH => Path.Combine(PATCH_MIRROR, TENANT, "patch_repo");
        /// <summary>
        /// A sibling of PATCH_MIRROR under the same base directory.
        /// </summary>
        public static string OS_IMAGES => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "osimages");
    }
}
