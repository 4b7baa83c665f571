/*
 * Opens a WIM file through the native WIM API and turns each image's XML metadata into
 * WimImageInfo records. Through ref parameters it also reports the first non-empty OS version and
 * architecture it sees. It first asks for the whole file's XML and parses every IMAGE element.
 * Only if that yields no images while the file reports some does it load each image by index and
 * read that image's own XML. MarshalXml turns the native buffer into the string that both paths
 * hand to WimXmlParser.
 */
using System;
using log4net;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;

namespace DiscoveryService.Wim
{
    /// <summary>
    /// Reads image metadata from WIM files.
    /// </summary>
    public class WimManager
    {
        /// <summary>
        /// Throws only when the file cannot be opened; failures while reading or parsing metadata
        /// are logged and simply leave fewer images. osversion and osarchitecture are filled only
        /// if they are empty on entry, taken from the first image that has them.
        /// </summary>
        public List<WimImageInfo> GetImages(string path, ref string osversion, ref string osarchitecture)
        {
            var wimlogger = Shared.Logger;
            var isUnc = !string.IsNullOrEmpty(path) && path.StartsWith(@"\\");
            wimlogger?.Info($"WIM read: opening {path} (UNC={isUnc}).");

            uint creationResult;
            IntPtr hWim = WimApi.WIMCreateFile(path, WimApi.WIM_GENERIC_READ, WimApi.WIM_OPEN_EXISTING, 0, 0, out creationResult);
            // No handle was obtained, so nothing needs closing before throwing.
            if (hWim == IntPtr.Zero)
                throw new Exception($"Failed to open WIM file (Win32 {Marshal.GetLastWin32Error()}).");

            var images = new List<WimImageInfo>();

            try
            {
                uint imageCount = WimApi.WIMGetImageCount(hWim);
                wimlogger?.Info($"WIM read: {path} opened (creationResult={creationResult}), image count={imageCount}.");

                IntPtr pXmlInfo;
                uint cchXmlInfo;

                // ---------- 1) WIM handle -----------------
                try
                {
                    if (WimApi.WIMGetImageInformation(hWim, out pXmlInfo, out cchXmlInfo) &&
                        pXmlInfo != IntPtr.Zero && cchXmlInfo > 0)
                    {
                        string xml = MarshalXml(pXmlInfo, cchXmlInfo);
                        var wimNode = XDocument.Parse(xml);
                        // A root other than WIM yields no IMAGE nodes, which sends control to the
                        // fallback below.
                        var imageNodes = (wimNode.Root?.Name.LocalName == "WIM"
                            ? wimNode.Root.Elements("IMAGE")
                            : Enumerable.Empty<XElement>()).ToList();
                        wimlogger?.Info($"WIM read: {path} WIM-level XML read ok, {imageNodes.Count} IMAGE node(s).");
                        foreach (var imageNode in imageNodes)
                        {
                            var indexAttr = imageNode.Attribute("INDEX");
                            // Without a numeric INDEX attribute, an image takes its position: the
                            // node added after two others gets images.Count + 1 = 3.
                            int index = int.TryParse(indexAttr?.Value, out var idx) ? idx : images.Count + 1;
                            // Only the IMAGE element is passed, so the parser sees IMAGE as its
                            // root and reads the creation and modification times from there.
                            var info = WimXmlParser.Parse(imageNode.ToString(), index);
                            if (string.IsNullOrEmpty(osversion) && !string.IsNullOrEmpty(info.osVersion))
                                osversion = info.osVersion;
                            if (string.IsNullOrEmpty(osarchitecture) && !string.IsNullOrEmpty(info.Architecture))
                                osarchitecture = info.Architecture;
                            images.Add(info);
                        }
                    }
                    else
                    {
                        wimlogger?.Error($"WIM read: {path} WIMGetImageInformation(WIM handle) returned no data (Win32 {Marshal.GetLastWin32Error()}).");
                    }
                }
                catch (Exception ex)
                {
                    // A failure partway through keeps the images already added, and the fallback
                    // then runs only if none were added.
                    wimlogger?.Error($"WIM read: {path} WIM-level XML parse failed: {ex.Message}");
                }

                // ---------- 2) Fallback: per-image handles when the WIM-level XML yields nothing ----------
                if (images.Count == 0 && imageCount > 0)
                {
                    wimlogger?.Info($"WIM read: {path} direct XML empty, falling back to per-image WIMLoadImage.");
                    // WIMLoadImage extracts an image's metadata under the temporary path, which
                    // must be set first.
                    WimApi.WIMSetTemporaryPath(hWim, Path.GetTempPath());
                    // WIM image indexes start at 1. An index that fails to load or read is logged
                    // and skipped, so the Index values in the result can have gaps.
                    for (uint i = 1; i <= imageCount; i++)
                    {
                        IntPtr hImage = WimApi.WIMLoadImage(hWim, i);
                        if (hImage == IntPtr.Zero)
                        {
                            wimlogger?.Error($"WIM read: {path} WIMLoadImage index {i} failed (Win32 {Marshal.GetLastWin32Error()}).");
                            continue;
                        }
                        try
                        {
                            if (WimApi.WIMGetImageInformation(hImage, out pXmlInfo, out cchXmlInfo) &&
                                pXmlInfo != IntPtr.Zero && cchXmlInfo > 0)
                            {
                                string xml = MarshalXml(pXmlInfo, cchXmlInfo);
                                // An exception from parsing here is not caught; it leaves
                                // GetImages after this finally block and the outer one close both
                                // handles.
                                var info = WimXmlParser.Parse(xml, (int)i);
                                if (string.IsNullOrEmpty(osversion) && !string.IsNullOrEmpty(info.osVersion))
                                    osversion = info.osVersion;
                                if (string.IsNullOrEmpty(osarchitecture) && !string.IsNullOrEmpty(info.Architecture))
                                    osarchitecture = info.Architecture;
                                images.Add(info);
                            }
                            else
                            {
                                wimlogger?.Error($"WIM read: {path} WIMGetImageInformation index {i} failed (Win32 {Marshal.GetLastWin32Error()}).");
                            }
                        }
                        finally
                        {
                            WimApi.WIMCloseHandle(hImage);
                        }
                    }
                }

                wimlogger?.Info($"WIM read: {path} done. osVersion='{osversion}', architecture='{osarchitecture}', images={images.Count}.");
            }
            finally
            {
                WimApi.WIMCloseHandle(hWim);
            }

            return images;
        }

       /// <summary>
       /// Treats size as a byte count and picks the encoding from its parity: 1000 bytes decode as
       /// UTF-16, 999 bytes as UTF-8.
       /// </summary>
       private static string MarshalXml(IntPtr ptr, uint size)
        {
            var bytes = new byte[size];
            Marshal.Copy(ptr, bytes, 0, (int)size);

            string xml;
            if (size % 2 == 0)
                xml = Encoding.Unicode.GetString(bytes).TrimEnd('\0');
            else
                xml = Encoding.UTF8.GetString(bytes).TrimEnd('\0');

            // guard: trim any leading/trailing junk until we start at '<' and end at '>'
            xml = xml.Trim('\0', ' ', '\r', '\n', '\t');
            // A byte-order mark or any stray character before the first '<' is cut off. Text with
            // no '<' or '>' is returned unchanged and then fails XDocument.Parse.
            int start = xml.IndexOf('<');
            if (start > 0) xml = xml.Substring(start);
            int end = xml.LastIndexOf('>');
            if (end > 0) xml = xml.Substring(0, end + 1);
            return xml;
        }
    }
}
