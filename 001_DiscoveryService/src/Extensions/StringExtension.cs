/*
 * Adds small string and JSON helpers used when reading discovery results: emptiness checks,
 * Base64-to-UTF-8 decoding, and a JObject property reader that never returns null.
 */
using System;
using System.Text;
using Newtonsoft.Json.Linq;

namespace DiscoveryService.Extensions
{
    internal static class StringExtension
    {
        internal static bool IsNotEmpty(this string str)
        {
            return !string.IsNullOrEmpty(str);
        }
        internal static bool IsNotNullOrWhiteSpace(this string str)
        {
            return !string.IsNullOrWhiteSpace(str);
        }

        internal static string GetJsonFromEncodedString(this string str)
        {
            // Throws a FormatException if the input is not valid Base64.
            var base64EncodedBytes = Convert.FromBase64String(str);
            return Encoding.UTF8.GetString(base64EncodedBytes);
        }

        internal static string GetValueFromJsonProperty(this JObject jObj, string propName)
        {
            string value = string.Empty;
            // A missing property yields an empty string; an object or array value comes back as
            // its JSON text.
            if (jObj[propName] != null)
            {
                value = Convert.ToString(jObj[propName]);
            }

            return value ?? string.Empty;
        }
    }
}
