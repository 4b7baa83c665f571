/*
 * Data shapes for WIM image metadata. WimImageInfo is what WimXmlParser fills for each image, with
 * Windows details held in WindowsImageInfo and WindowsVersion. Its osVersion and Architecture are
 * derived from those details. WimImageInfoO is a flat variant that keeps every field except Index
 * and TotalBytes as a string.
 */
using System;
using System.Collections.Generic;

namespace DiscoveryService.Wim
{
    public class WimImageInfoO
    {
        public int Index { get; set; }
        public string Name { get; set; } = null;
        public string DisplayName { get; set; } = null;
        public string Description { get; set; } = null;
        public string DisplayDescription { get; set; } = null;
        public string Architecture { get; set; } = null;
        public string Edition { get; set; } = null;
        public long TotalBytes { get; set; } = 0;
        public string osVersion { get; set; } = null;
        public string Created { get; set; } = null;
        public string Languages { get; set; } = null;
    }

    public class WindowsImageInfo
    {
        public string ProductName { get; set; } = null;
        public string EditionId { get; set; } = null;
        public string InstallationType { get; set; } = null;
        public string SystemRoot { get; set; } = null;
        /// <summary>
        /// Numeric architecture code taken from the image's ARCH element; the parser stores 0 when
        /// that element is missing, which Architecture reports as bit_32.
        /// </summary>
        public int Arch { get; set; }
        public WindowsVersion Version { get; set; } = null;

        public string Architecture
        {
            get
            {
                // Codes follow the Windows processor-architecture values: 9 gives bit_64, and any
                // code not listed, such as 6, gives Unknown.
                switch (Arch)
                {
                    case 0: return "bit_32";
                    case 5: return "ARM";
                    case 9: return "bit_64";
                    case 12: return "ARM64";

                    default: return "Unknown";


                }
            }
        }

        public string VersionString => Version?.ToString() ?? string.Empty;
    }

    public class WindowsVersion
    {
        public int Major { get; set; }
        public int Minor { get; set; }
        public int Build { get; set; }
        public int SpBuild { get; set; }
        public int SpLevel { get; set; }

        /// <summary>
        /// SpLevel is left out: Major 10, Minor 0, Build 19041 and SpBuild 1 print as 10.0.19041.1.
        /// </summary>
        public override string ToString() => $"{Major}.{Minor}.{Build}.{SpBuild}";
    }

    public class WimImageInfo
    {
        public int Index { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public WindowsImageInfo Windows { get; set; }
        public long TotalBytes { get; set; }
        /// <summary>
        /// Never null: empty when Windows or its Version is missing.
        /// </summary>
        public string osVersion => Windows?.VersionString ?? string.Empty;

        public string Architecture => Windows?.Architecture ?? string.Empty; 
        public DateTime? Created { get; set; }
        public DateTime? Modified { get; set; }
        public List<string> Languages { get; set; } = new List<string>();
    }
}
