// Stand-in for the SimpleJSON library, which can't be had here: only the members that the game calls, handing
// on to System.Text.Json.
using System.Text.Json;

namespace SimpleJSON
{
    public static class JSON
    {
        public static JSONNode Parse(string text) => new JSONNode(JsonSerializer.Deserialize<JsonElement>(text));
    }

    public class JSONNode
    {
        readonly JsonElement m_element;

        public JSONNode(JsonElement element) { m_element = element; }

        public JSONNode this[string key] => m_element.ValueKind == JsonValueKind.Object && m_element.TryGetProperty(key, out JsonElement value) ? new JSONNode(value) : null;
        public JSONNode this[int index] => new JSONNode(m_element[index]);
        public int Count => m_element.GetArrayLength();
        public string Value => m_element.ValueKind == JsonValueKind.String ? m_element.GetString() : m_element.ToString();
        public int AsInt => int.TryParse(Value, out int value) ? value : 0;
        public JSONNode AsArray => m_element.ValueKind == JsonValueKind.Array ? this : null;
    }
}
