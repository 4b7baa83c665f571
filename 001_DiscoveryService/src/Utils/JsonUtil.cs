/*
 * Stamps a JSON element with the current poller id, returning its raw text unchanged whenever it
 * cannot be parsed and edited as an object.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DiscoveryService.Utils;

internal static class JsonUtil
{
    internal static string GetJsonWithPollerId(this JsonElement jsonElement)
    {
        try
        {
            var content = JsonNode.Parse(jsonElement.GetRawText());
            content["pollerId"] = Shared.PollerId;
            return content.ToJsonString();
        }
        catch
        {
            return jsonElement.GetRawText();
        }
    }
}
