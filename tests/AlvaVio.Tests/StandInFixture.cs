namespace AlvaVio.Tests;

/// <summary>One stand-in process shared by the tests of the "StandIn" collection.</summary>
public sealed class StandInFixture : IDisposable
{
    public const string FoundryKey = "standin-foundry-key";

    public ServiceProcess StandIn { get; } = ServiceProcess.StartStandIn();

    public object FoundryApiKeyConnection(string? apiKey = null) =>
        new { providerType = "AzureAiFoundry", authMode = "ApiKey", endpoint = StandIn.Url + "/", apiKey = apiKey ?? FoundryKey };

    /// <summary>Starts the service with AWS_ENDPOINT_URL_BEDROCK_RUNTIME pointing at the stand-in.</summary>
    public ServiceProcess StartService(IDictionary<string, string>? environment = null, string? home = null)
    {
        var all = new Dictionary<string, string>(environment ?? new Dictionary<string, string>())
        {
            ["AWS_ENDPOINT_URL_BEDROCK_RUNTIME"] = StandIn.Url
        };
        return ServiceProcess.StartService(all, home);
    }

    public void Dispose() => StandIn.Dispose();
}

[CollectionDefinition("StandIn")]
public class StandInCollection : ICollectionFixture<StandInFixture>
{
}
