// The stand-in's data (standin.json): the Foundry resource's API key and its deployments, each
// with the protocol it speaks (openai, anthropic, or embedding, which answers no chat); the Entra
// app registration it knows and the Azure subscriptions, resources and projects; the AWS SSO
// start URL it serves and the account/role pairs it grants; and the bearer tokens it has issued.
using System.Text.Json.Nodes;

namespace StandIn;

public sealed class StandInData
{
    private readonly JsonObject m_json;
    private readonly HashSet<string> m_tokens = new();

    private StandInData(JsonObject json) => m_json = json;

    public static StandInData Load(string path) => new(JsonNode.Parse(File.ReadAllText(path))!.AsObject());

    public JsonObject? Deployment(string name) =>
        m_json["deployments"]!.AsArray().FirstOrDefault(d => (string?)d!["name"] == name)?.AsObject();

    public JsonObject Entra => m_json["entra"]!.AsObject();

    public JsonObject AwsSso => m_json["awsSso"]!.AsObject();

    public IEnumerable<JsonObject> Subscriptions => m_json["subscriptions"]!.AsArray().Select(s => s!.AsObject());

    public IEnumerable<JsonObject> Deployments => m_json["deployments"]!.AsArray().Select(d => d!.AsObject());

    /// <summary>Whether the request carries the resource's API key in api-key or x-api-key, or a bearer token this stand-in issued.</summary>
    public bool Authorized(HttpRequest request)
    {
        string key = (string)m_json["apiKey"]!;
        return request.Headers["api-key"] == key || request.Headers["x-api-key"] == key || HasIssuedToken(request);
    }

    public string IssueToken()
    {
        string token = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        lock (m_tokens)
        {
            m_tokens.Add(token);
        }
        return token;
    }

    public bool HasIssuedToken(HttpRequest request)
    {
        string header = request.Headers.Authorization.ToString();
        lock (m_tokens)
        {
            return header.StartsWith("Bearer ", StringComparison.Ordinal) && m_tokens.Contains(header["Bearer ".Length..]);
        }
    }
}
