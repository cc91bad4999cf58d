/*
 * Runs the TLS setup script and then one StandIn process for the whole StandIn collection, so
 * every test class in it shares the same recorded requests. It also starts services whose Bedrock
 * runtime endpoint points at that process. The StandIn stops when xUnit disposes the fixture after
 * the collection.
 */
namespace AlvaVio.Tests;

/// <summary>One stand-in process shared by the tests of the "StandIn" collection.</summary>
public sealed class StandInFixture : IDisposable
{
    public const string FoundryKey = "standin-foundry-key";

    public StandInFixture()
    {
        // The Azure stand-ins are reached over TLS on 127.0.0.1:443 under Azure's host names.
        var setup = System.Diagnostics.Process.Start("bash", [Path.Combine(ServiceProcess.RepoRoot, "stubs", "tls-setup.sh"), TlsFolder])!;
        // The script must finish and succeed before the StandIn starts, because the certificate
        // and key it is given are read from TlsFolder.
        setup.WaitForExit();
        Assert.Equal(0, setup.ExitCode);
        StandIn = ServiceProcess.StartStandIn(new Dictionary<string, string>
        {
            ["STANDIN_TLS_CERT"] = Path.Combine(TlsFolder, "server.crt"),
            ["STANDIN_TLS_KEY"] = Path.Combine(TlsFolder, "server.key")
        });
    }

    public static string TlsFolder => Path.Combine(ServiceProcess.RepoRoot, ".tls");

    public ServiceProcess StandIn { get; }

    public object FoundryApiKeyConnection(string? apiKey = null) =>
        new { providerType = "AzureAiFoundry", authMode = "ApiKey", endpoint = StandIn.Url + "/", apiKey = apiKey ?? FoundryKey };

    /// <summary>Starts the service with AWS_ENDPOINT_URL_BEDROCK_RUNTIME pointing at the stand-in.</summary>
    public ServiceProcess StartService(IDictionary<string, string>? environment = null, string? home = null)
    {
        // The caller's variables are copied first and the Bedrock entry is set afterwards, so it
        // overrides any value the caller passed under that name.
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
