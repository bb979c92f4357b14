// Stand-in for SimpleJSON (no registry serves it): the members that the launcher calls, parsed by System.Text.Json.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SimpleJSON
{
    public static class JSON
    {
        public static JSONNode Parse(string aJSON) => new JSONNode(JsonNode.Parse(aJSON));
    }

    public class JSONNode
    {
        readonly JsonNode node;

        internal JSONNode(JsonNode node) { this.node = node; }

        public JSONNode this[string aKey] => new JSONNode(node is JsonObject o && o.TryGetPropertyValue(aKey, out JsonNode v) ? v : null);

        public JSONNode this[int aIndex] => new JSONNode(node is JsonArray a && aIndex >= 0 && aIndex < a.Count ? a[aIndex] : null);

        public int Count => node switch { JsonArray a => a.Count, JsonObject o => o.Count, _ => 0 };

        /// <summary>A string as it is, a number or true/false as written, anything missing as null.</summary>
        public static implicit operator string(JSONNode d) => d?.node is JsonValue v
            ? (v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : v.ToJsonString())
            : null;
    }
}
