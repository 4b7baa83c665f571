/*
 * Wraps System.Text.Json so that all calls share one options instance with case-insensitive
 * property names. FromJson returns null for the JSON literal null and throws on malformed input.
 */
using System.Text.Json;

namespace DiscoveryService.Extensions
{
    public static class JsonExtensions
    {
        public static T? FromJson<T>(this string json)
        {
            return JsonSerializer.Deserialize<T>(json, _jsonOptions);
        }

        public static string ToJson<T>(this T obj)
        {
            return JsonSerializer.Serialize(obj, _jsonOptions);
        }

        private static readonly JsonSerializerOptions _jsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };
    }
}
