// Replacement for JSONNode of the SimpleJSON script: the members that the scripts call, with the
// parsing handed to System.Text.Json.
using System.Text.Json.Nodes;

public class JSONNode
{
    private JsonNode node;

    private JSONNode(JsonNode node)
    {
        this.node = node;
    }

    /// <summary>Null for empty text, as SimpleJSON gives.</summary>
    public static JSONNode Parse(string aJSON)
    {
        if (string.IsNullOrWhiteSpace(aJSON)) return null;
        return new JSONNode(JsonNode.Parse(aJSON));
    }

    /// <summary>A missing key gives a node that prints as empty text.</summary>
    public JSONNode this[string aKey]
    {
        get { return new JSONNode(node is JsonObject o && o.TryGetPropertyValue(aKey, out JsonNode v) ? v : null); }
    }

    public override string ToString()
    {
        return node == null ? "" : node.ToJsonString();
    }
}
