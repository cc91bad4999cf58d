// The stand-in's data (standin.json): the Foundry resource's API key and its deployments, each
// with the protocol it speaks (openai, anthropic, or embedding, which answers no chat).
using System.Text.Json.Nodes;

namespace StandIn;

public sealed class StandInData
{
    private readonly JsonObject m_json;

    private StandInData(JsonObject json) => m_json = json;

    public static StandInData Load(string path) => new(JsonNode.Parse(File.ReadAllText(path))!.AsObject());

    public JsonObject? Deployment(string name) =>
        m_json["deployments"]!.AsArray().FirstOrDefault(d => (string?)d!["name"] == name)?.AsObject();

    /// <summary>Whether the request carries the resource's API key in api-key or x-api-key.</summary>
    public bool Authorized(HttpRequest request)
    {
        string key = (string)m_json["apiKey"]!;
        return request.Headers["api-key"] == key || request.Headers["x-api-key"] == key;
    }
}
