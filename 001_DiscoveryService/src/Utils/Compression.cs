/*
 * Converts between UTF-8 strings and gzip-compressed bytes. Compress encodes the string and passes
 * it to CompressGzipBytes, and DeCompress reverses this through DeCompressGzipBytes and a UTF-8
 * decode. The sample method runs both helpers against files on disk.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.IO.Compression; // System.IO.Compression.dll

namespace DiscoveryService.Utils
{
    class Compression
    {
        internal static byte[] Compress(String str)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(str);
            return CompressGzipBytes(bytes);
        }

        internal static String DeCompress(byte[] bytes)
        {
            String str = "";
            byte[] decompressBytes = DeCompressGzipBytes(bytes);
            str = Encoding.UTF8.GetString(decompressBytes);
            return str;
        }


        // Compress and Decompress
        internal static byte[] CompressGzipBytes(byte[] bytes)
        {
            using (MemoryStream msCompress = new MemoryStream())
            {
                // The gzip stream must be disposed before ToArray reads the buffer. Disposing
                // writes the final block and the gzip footer, and reading earlier would return
                // truncated data. ToArray still works on a MemoryStream after it is closed.
                using (GZipStream gzCompress = new GZipStream(msCompress, CompressionLevel.Optimal))
                {
                    gzCompress.Write(bytes, 0, bytes.Length);
                }
                return msCompress.ToArray();
            }
        }

        private static byte[] DeCompressGzipBytes(byte[] bytes)
        {
            using (MemoryStream msDeCompress = new MemoryStream(bytes))
            {
                using (MemoryStream msDeCompressOutput = new MemoryStream())
                {
                    using (GZipStream gzDeCompress = new GZipStream(msDeCompress, CompressionMode.Decompress))
                    {
                        // CopyTo reads to the end of the compressed data. Input that is not gzip
                        // makes GZipStream throw, and that exception reaches callers of DeCompress
                        // because nothing here catches it.
                        gzDeCompress.CopyTo(msDeCompressOutput);
                    }
                    return msDeCompressOutput.ToArray();
                }
            }
        }

        // Checking for sample
        internal void sample()
        {
            byte[] bytes = File.ReadAllBytes("C:\\Users\\Sample User\\Downloads\\response.json");
            byte[] decompressBytes = DeCompressGzipBytes(bytes);
            String jsonResponse = Encoding.UTF8.GetString(decompressBytes);

            String str = File.ReadAllText("C:\\Users\\Sample User\\Downloads\\assetData.txt");
            byte[] bytesRaw = Encoding.UTF8.GetBytes(str);
            byte[] compressBytes = CompressGzipBytes(bytesRaw);
            File.WriteAllBytes("C:\\Users\\Sample User\\Downloads\\assetData_Compressed_gZip.txt", compressBytes);

            String compressedString = Encoding.UTF8.GetString(compressBytes);
            File.WriteAllText("C:\\Users\\Sample User\\Downloads\\assetData_Compressed.txt", compressedString);

            compressedString = File.ReadAllText("C:\\Users\\Sample User\\Downloads\\assetData_Compressed.txt");

            byte[] decompressString = DeCompressGzipBytes(compressBytes);
            var str1 = Encoding.UTF8.GetString(decompressString);
            File.WriteAllText("C:\\Users\\Sample User\\Downloads\\assetData_Decompressed.txt", str1);
        }

    }
}
