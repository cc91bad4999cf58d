// Stand-in for the Azure.AI.Projects package (not served by the package registry here): the
// project client's deployment listing, with only the members that AiConnection calls. It GETs
// {endpoint}/deployments?api-version=v1 with a bearer token from the credential, follows
// "nextLink", and turns each item of "value" whose "type" is "ModelDeployment" into a
// ModelDeployment. A failed answer throws ClientResultException, as the real package does.
using System.ClientModel;
using System.ClientModel.Primitives;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Azure.Core;

namespace Azure.AI.Projects;

public class AIProjectClient
{
    public AIProjectClient(Uri endpoint, TokenCredential credential)
    {
        Deployments = new AIProjectDeploymentsOperations(endpoint, credential);
    }

    public AIProjectDeploymentsOperations Deployments { get; }
}

public class AIProjectDeploymentsOperations
{
    private static readonly string[] s_scopes = { "https://ai.azure.com/.default" };
    private readonly Uri m_endpoint;
    private readonly TokenCredential m_credential;
    private readonly ClientPipeline m_pipeline = ClientPipeline.Create();

    internal AIProjectDeploymentsOperations(Uri endpoint, TokenCredential credential)
    {
        m_endpoint = endpoint;
        m_credential = credential;
    }

    public async IAsyncEnumerable<Deployment> GetDeploymentsAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        Uri? next = new Uri(m_endpoint.AbsoluteUri.TrimEnd('/') + "/deployments?api-version=v1");
        while (next != null)
        {
            AccessToken token = await m_credential.GetTokenAsync(new TokenRequestContext(s_scopes), cancellationToken).ConfigureAwait(false);
            using PipelineMessage message = m_pipeline.CreateMessage();
            message.Request.Method = "GET";
            message.Request.Uri = next;
            message.Request.Headers.Set("Authorization", "Bearer " + token.Token);
            message.Apply(new RequestOptions { CancellationToken = cancellationToken });
            await m_pipeline.SendAsync(message).ConfigureAwait(false);
            PipelineResponse response = message.Response!;
            if (response.IsError)
            {
                throw await ClientResultException.CreateAsync(response).ConfigureAwait(false);
            }

            JsonNode page = JsonNode.Parse(response.Content.ToString())!;
            foreach (JsonNode? item in page["value"]?.AsArray() ?? new JsonArray())
            {
                // Items whose type is not ModelDeployment are dropped; the real client also
                // returns the other deployment kinds, typed as Deployment.
                if ((string?)item?["type"] != "ModelDeployment")
                {
                    continue;
                }
                yield return new ModelDeployment
                {
                    Name = (string?)item["name"] ?? "",
                    ModelName = (string?)item["modelName"] ?? "",
                    ModelVersion = (string?)item["modelVersion"] ?? "",
                    ModelPublisher = (string?)item["modelPublisher"] ?? "",
                    Capabilities = item["capabilities"]?.AsObject().ToDictionary(p => p.Key, p => p.Value?.ToString() ?? "") ?? new Dictionary<string, string>()
                };
            }
            next = (string?)page["nextLink"] is { } link ? new Uri(next, link) : null;
        }
    }
}

public class Deployment
{
    public string Name { get; init; } = "";
}

public class ModelDeployment : Deployment
{
    public string ModelName { get; init; } = "";
    public string ModelVersion { get; init; } = "";
    public string ModelPublisher { get; init; } = "";
    public IReadOnlyDictionary<string, string> Capabilities { get; init; } = new Dictionary<string, string>();
}
