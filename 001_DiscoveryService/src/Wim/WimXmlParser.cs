/*
 * Converts one image's WIM XML into a WimImageInfo. Parse accepts a document whose root is IMAGE
 * or one whose root contains IMAGE, and takes the WINDOWS element under it or falls back to the
 * root. It reads the creation and modification times through FileTimeConverter. It fills the
 * record through helpers that return null, 0 or an empty list when an element is missing or cannot
 * be parsed. FileTimeConverter rebuilds a UTC DateTime from the hex high and low 32-bit halves
 * stored in the XML.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace DiscoveryService.Wim
{
    public static class WimXmlParser
    {
        public static WimImageInfo Parse(string xml, int index)
        {
            var doc = XDocument.Parse(xml);
            // A root named IMAGE is used as is; otherwise its IMAGE child is used, which may be
            // null.
            XElement imageNode = doc.Root?.Name.LocalName == "IMAGE"
                ? doc.Root
                : doc.Root?.Element("IMAGE");

            // An IMAGE root with no WINDOWS child falls back to the IMAGE element itself. Windows
            // is then still set, with null strings, Arch 0 (reported as bit_32) and no Version.
            XElement windowsNode = imageNode?.Element("WINDOWS");
            if (windowsNode == null) // fallback for per-image format using WINDOWS at WIM level
                windowsNode = doc.Root?.Element("WINDOWS") ?? doc.Root;

            // Creation / last-modification FILETIMEs are read as high/low parts under the root.
            XElement creation = doc.Root?.Element("CREATIONTIME");
            XElement modified = doc.Root?.Element("LASTMODIFICATIONTIME");
            // A missing HIGHPART or LOWPART counts as 0, and a missing time element gives null;
            // text that is not hex throws out of Parse.
            DateTime? created = creation != null
                ? FileTimeConverter.FromHighLow(creation.Element("HIGHPART")?.Value ?? "0", creation.Element("LOWPART")?.Value ?? "0")
                : null;
            DateTime? lastModified = modified != null
                ? FileTimeConverter.FromHighLow(modified.Element("HIGHPART")?.Value ?? "0", modified.Element("LOWPART")?.Value ?? "0")
                : null;

            // Name and Languages come from the WINDOWS node, while Description and TotalBytes come
            // from the IMAGE node.
            var info = new WimImageInfo
            {
                Index = index,
                Name = GetString(windowsNode, "PRODUCTNAME"),
                Description = GetString(imageNode, "DISPLAYDESCRIPTION"),
                TotalBytes = GetLong(imageNode, "TOTALBYTES"),
                Created = created,
                Modified = lastModified,
                Languages = GetLanguages(windowsNode)
            };

            if (windowsNode != null)
            {
                info.Windows = ParseWindows(windowsNode);
            }

            return info;
        }

        private static WindowsImageInfo ParseWindows(XElement win)
        {
            return new WindowsImageInfo
            {
                ProductName = GetString(win, "PRODUCTNAME"),
                EditionId = GetString(win, "EDITIONID"),
                InstallationType = GetString(win, "INSTALLATIONTYPE"),
                SystemRoot = GetString(win, "SYSTEMROOT"),
                Arch = GetInt(win, "ARCH"),
                Version = ParseVersion(win.Element("VERSION"))
            };
        }

        private static WindowsVersion ParseVersion(XElement v)
        {
            if (v == null) return null;

            var version = new WindowsVersion
            {
                Major = GetInt(v, "MAJOR"),
                Minor = GetInt(v, "MINOR"),
                Build = GetInt(v, "BUILD"),
                SpBuild = GetInt(v, "SPBUILD"),
                SpLevel = GetInt(v, "SPLEVEL")
            };

            return version;
        }

        /// <summary>
        /// Blank LANGUAGE entries are skipped, and a missing node gives an empty list, never null.
        /// </summary>
        private static List<string> GetLanguages(XElement node)
        {
            var result = new List<string>();

            var languagesNode = node?.Element("LANGUAGES");
            if (languagesNode != null)
            {
                foreach (var l in languagesNode.Elements("LANGUAGE"))
                {
                    if (!string.IsNullOrWhiteSpace(l.Value))
                        result.Add(l.Value);
                }
            }

            return result;
        }

        private static string GetString(XElement parent, string name)
        {
            return parent?.Element(name)?.Value;
        }

        /// <summary>
        /// Missing or non-numeric text gives 0, as with "abc" or an absent MAJOR element.
        /// </summary>
        private static int GetInt(XElement parent, string name)
        {
            var val = parent?.Element(name)?.Value;
            return int.TryParse(val, out var result) ? result : 0;
        }

      


        private static long GetLong(XElement parent, string name)
        {
            var val = parent?.Element(name)?.Value;
            return long.TryParse(val, out var result) ? result : 0;
        }


        /// <summary>
        /// Null when the element is missing or its text is not a date.
        /// </summary>
        private static DateTime? GetDate(XElement parent, string name)
        {
            var val = parent?.Element(name)?.Value;
            return DateTime.TryParse(val, out var result) ? result : (DateTime?)null;
        }
    }

    public static class FileTimeConverter
    {
        /// <summary>
        /// Strips any 0x, parses each half as hex and joins them. High 0x00000001 with low
        /// 0x00000000 gives 4294967296 ticks of 100 ns, about 429 seconds after the FILETIME epoch,
        /// returned as UTC.
        /// </summary>
        public static DateTime FromHighLow(string high, string low)
        {
            uint highPart = Convert.ToUInt32(high.Replace("0x", ""), 16);
            uint lowPart = Convert.ToUInt32(low.Replace("0x", ""), 16);
            ulong fileTime = ((ulong)highPart << 32) | lowPart;
            return DateTime.FromFileTimeUtc((long)fileTime);
        }
    }
}
