/*
 * Runs Azure AI Foundry connections that authenticate through Entra ID against a started service
 * process: a client secret, a certificate read from the service user's certificate store, and
 * interactive browser sign-in. Each test starts its own ServiceProcess, posts a connection, then
 * calls the sign-in, discovery or chat endpoints. It checks both the JSON replies and the requests
 * that the fixture's StandIn recorded. The constants have to agree with the fixture's
 * configuration, because discovery assertions compare names and ids built from them. The test
 * classes share one fixture through the "StandIn" collection, so recorded requests are read by
 * taking the last match or by comparing counts.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace AlvaVio.Tests;

/// <summary>Entra sign-in, Foundry discovery and chat with an Entra token, against the stand-in's Azure routes.</summary>
[Collection("StandIn")]
public class AzureTests
{
    // The app registration, subscriptions and resources of stubs/StandIn/standin.json.
    private const string Tenant = "7b1c3f2e-5a4d-4c8e-9f10-2a3b4c5d6e7f";
    private const string ClientId = "0f9e8d7c-6b5a-4938-8271-605f4e3d2c1b";
    private const string Secret = "standin-client-secret";
    private const string Subscription = "3e4f5a6b-7c8d-4e9f-a0b1-c2d3e4f5a6b7";
    private const string DeniedSubscription = "1d2c3b4a-5f6e-4d7c-8b9a-0f1e2d3c4b5a";
    /// <summary>
    /// Resource is an ARM resource id built from Subscription, and Project appends a project
    /// segment to it. The discovery test expects this exact string back as the id of the second
    /// listed project.
    /// </summary>
    private const string Resource = "/subscriptions/" + Subscription + "/resourceGroups/ai-rg/providers/Microsoft.CognitiveServices/accounts/contoso-ai";
    private const string Project = Resource + "/projects/sales-project";

    private readonly StandInFixture m_fixture;

    public AzureTests(StandInFixture fixture) => m_fixture = fixture;

    /// <summary>
    /// SSL_CERT_FILE makes the child process trust the fixture's TLS bundle for its HTTPS routes.
    /// When home is given, it is passed on so that per-user files and stores are read from a
    /// temporary folder.
    /// </summary>
    private ServiceProcess StartService(string? home = null) =>
        m_fixture.StartService(new Dictionary<string, string> { ["SSL_CERT_FILE"] = Path.Combine(StandInFixture.TlsFolder, "bundle.crt") }, home);

    /// <summary>
    /// The defaults sign in successfully. Overriding tenant or secret produces the failure cases in
    /// the first test.
    /// </summary>
    private static object SecretConnection(string tenant = Tenant, string secret = Secret) =>
        new { providerType = "AzureAiFoundry", authMode = "ServicePrincipalSecret", tenantId = tenant, clientId = ClientId, clientSecret = secret };

    /// <summary>
    /// The connection is posted first because sign-in acts on the current connection. The reply is
    /// folded into "status: error", so a success with an empty or null error reads "signedIn: ",
    /// and one assertion checks both fields.
    /// </summary>
    private static async Task<string> SignInAsync(ServiceProcess service, object connection, bool interactive = false)
    {
        await service.PostAsync("/api/agent/connection", connection);
        JsonElement result = await service.PostAsync("/api/agent/auth/sign-in", new { interactive });
        return result.GetProperty("status").GetString() + ": " + result.GetProperty("error").GetString();
    }

    /// <summary>
    /// Projects an array of objects onto their name strings, in the order the service returned
    /// them.
    /// </summary>
    private static string[] Names(JsonElement items) => items.EnumerateArray().Select(i => i.GetProperty("name").GetString()!).ToArray();

    /// <summary>
    /// Counts the requests recorded at the tenant's v2.0 token endpoint. Callers compare the count
    /// before and after an action to see whether a new token was fetched.
    /// </summary>
    private async Task<int> TokenRequestsAsync() => (await m_fixture.StandIn.RequestsAsync("/" + Tenant + "/oauth2/v2.0/token")).Length;

    [Fact]
    public async Task ServicePrincipalSecretSignsInOrSaysWhyNot()
    {
        using ServiceProcess service = StartService();
        // All three sign-ins run on one service. Each posts a new connection, so each status
        // reflects only the latest one. StartsWith is used because the error text continues past
        // its first sentence.
        Assert.Equal("signedIn: ", await SignInAsync(service, SecretConnection()));
        Assert.StartsWith("failed: The client secret is not valid.", await SignInAsync(service, SecretConnection(secret: "wrong-secret")));
        Assert.StartsWith("tenantNotFound: Tenant '00000000-1111-2222-3333-444444444444' was not found.",
            await SignInAsync(service, SecretConnection(tenant: "00000000-1111-2222-3333-444444444444")));
    }

    [Fact]
    public async Task FoundryDiscoveryListsSubscriptionsResourcesProjectsAndModels()
    {
        using ServiceProcess service = StartService();
        await SignInAsync(service, SecretConnection());

        // Discovery runs from subscription to resource to project, and each query takes the id
        // from the level above it.
        Assert.Equal(new[] { "Contoso Production", "Contoso Restricted" }, Names(await service.GetAsync("/api/agent/foundry/subscriptions")));
        Assert.Equal(new[] { "analytics-ai", "contoso-ai" }, Names(await service.GetAsync("/api/agent/foundry/resources?subscriptionId=" + Subscription)));
        JsonElement projects = await service.GetAsync("/api/agent/foundry/projects?resourceId=" + Resource);
        Assert.Equal(new[] { "ops-project", "sales-project" }, Names(projects));
        // projects[1] is sales-project, given the order asserted just above, so its id must equal
        // Project.
        Assert.Equal(Project, projects[1].GetProperty("id").GetString());

        // Four malformed queries each return 400: a subscriptionId that is not a GUID, no
        // subscriptionId at all, a resourceId that stops at the subscription, and no resourceId.
        await service.GetAsync("/api/agent/foundry/resources?subscriptionId=not-a-guid", HttpStatusCode.BadRequest);
        await service.GetAsync("/api/agent/foundry/resources", HttpStatusCode.BadRequest);
        await service.GetAsync("/api/agent/foundry/projects?resourceId=/subscriptions/" + Subscription, HttpStatusCode.BadRequest);
        await service.GetAsync("/api/agent/foundry/projects", HttpStatusCode.BadRequest);
        // DeniedSubscription returns 403, and the error names the Reader role it needs.
        JsonElement denied = await service.GetAsync("/api/agent/foundry/resources?subscriptionId=" + DeniedSubscription, HttpStatusCode.Forbidden);
        Assert.Contains("needs at least the Reader role", denied.GetProperty("error").GetString());

        // Each deployment comes with a protocol. "gpt-chat:OpenAI" and "claude-chat:Anthropic"
        // decide which request format chat uses later.
        JsonElement models = await service.GetAsync("/api/agent/models?projectId=" + Project);
        Assert.Equal(new[] { "claude-chat:Anthropic", "gpt-chat:OpenAI" },
            models.EnumerateArray().Select(m => m.GetProperty("deploymentName").GetString() + ":" + m.GetProperty("protocol").GetString()));

        // No projectId is sent here. The test expects the endpoint of the project last queried for
        // models, sales-project, as the connection endpoint.
        JsonElement init = await service.PostAsync("/api/agent/register-llm", new { modelName = "gpt-chat", instructions = "Answer briefly." });
        Assert.Equal("https://localhost/api/projects/sales-project", init.GetProperty("connection").GetProperty("endpoint").GetString());
        Assert.Equal("echo: through entra", (await service.AskAsync("through entra")).GetProperty("Response").GetString());
        await service.PostAsync("/api/agent/register-llm", new { modelName = "claude-chat", instructions = "Answer briefly." });
        Assert.Equal("echo: claude through entra", (await service.AskAsync("claude through entra")).GetProperty("Response").GetString());
        // Last() picks the newest Anthropic call. Under Entra it carries a Bearer token in
        // authorization instead of a key header.
        JsonElement call = (await m_fixture.StandIn.RequestsAsync("/anthropic/v1/messages")).Last();
        Assert.StartsWith("Bearer ", call.GetProperty("headers").GetProperty("authorization").GetString());

        // A model name absent from the project's deployments returns 404 with the deployment name
        // in the message.
        JsonElement missing = await service.PostAsync("/api/agent/register-llm", new { modelName = "not-in-project" }, HttpStatusCode.NotFound);
        Assert.Contains("Deployment 'not-in-project' was not found in Foundry project", missing.GetProperty("error").GetString());
    }

    [Fact]
    public async Task ServicePrincipalCertificateFromTheUserStoreSignsIn()
    {
        using RSA key = RSA.Create(2048);
        using X509Certificate2 certificate = new CertificateRequest("CN=standin-service-principal", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        // CurrentUser\My of the service's user: on Linux .NET keeps it as one PFX a certificate
        // under ~/.dotnet/corefx/cryptography/x509stores/my.
        string home = Directory.CreateTempSubdirectory("alvavio-home-").FullName;
        string store = Directory.CreateDirectory(Path.Combine(home, ".dotnet", "corefx", "cryptography", "x509stores", "my")).FullName;
        // CreateSelfSigned attaches the key pair, so the PKCS#12 export includes the private key
        // the service needs to sign with. The file is named by thumbprint, and the validity starts
        // a day earlier so the certificate is not rejected as not yet valid.
        File.WriteAllBytes(Path.Combine(store, certificate.Thumbprint + ".pfx"), certificate.Export(X509ContentType.Pkcs12));

        using ServiceProcess service = StartService(home);
        // Only certificateThumbprint identifies the credential. No secret is sent, so the service
        // must find the certificate in its store.
        var connection = new { providerType = "AzureAiFoundry", authMode = "ServicePrincipalCertificate", tenantId = Tenant, clientId = ClientId, certificateThumbprint = certificate.Thumbprint };
        Assert.Equal("signedIn: ", await SignInAsync(service, connection));
        Assert.Contains("Contoso Production", Names(await service.GetAsync("/api/agent/foundry/subscriptions")));
        // The body of the last token request must carry client_assertion, the signed JWT that
        // certificate sign-in sends instead of client_secret.
        string assertion = (await m_fixture.StandIn.RequestsAsync("/" + Tenant + "/oauth2/v2.0/token")).Last().GetProperty("body").GetString()!;
        Assert.Contains("client_assertion=", assertion);

        // `with` copies the anonymous connection object with a different thumbprint. An unknown
        // thumbprint is rejected with 400 when the connection is posted, before any sign-in.
        JsonElement unknown = await service.PostAsync("/api/agent/connection", connection with { certificateThumbprint = "0123456789ABCDEF0123456789ABCDEF01234567" }, HttpStatusCode.BadRequest);
        Assert.Contains("No certificate with thumbprint", unknown.GetProperty("error").GetString());
    }

    [Fact]
    public async Task CancelSignOutAndSilentSignInAgain()
    {
        using ServiceProcess service = StartService();
        await SignInAsync(service, SecretConnection());
        // Cancel with no sign-in running returns a message rather than an error status.
        Assert.Equal("No sign-in in progress.", (await service.PostAsync("/api/agent/auth/cancel", null)).GetProperty("message").GetString());
        Assert.Equal("Signed out.", (await service.PostAsync("/api/agent/auth/sign-out", null)).GetProperty("message").GetString());

        // After sign-out a discovery call still succeeds and the token request count rises. This
        // shows the service signed in again silently from the stored secret connection.
        int before = await TokenRequestsAsync();
        Assert.NotEmpty((await service.GetAsync("/api/agent/foundry/subscriptions")).EnumerateArray());
        Assert.True(await TokenRequestsAsync() > before);
    }

    [Fact]
    public async Task EntraInteractiveNeedsInteractionAndCannotOpenABrowserHere()
    {
        using ServiceProcess service = StartService();
        var connection = new { providerType = "AzureAiFoundry", authMode = "EntraInteractive", tenantId = Tenant, clientId = ClientId };
        // Without interactive set, sign-in stops at requiresInteraction with an empty error. With
        // interactive true, the browser credential is tried and fails because this process cannot
        // open a browser.
        Assert.Equal("requiresInteraction: ", await SignInAsync(service, connection));
        Assert.StartsWith("failed: InteractiveBrowserCredential authentication failed", await SignInAsync(service, connection, interactive: true));
    }
}
