/*
 * Runs chat through a started service on each provider route. The routes are Foundry API-key
 * deployments speaking the OpenAI or Anthropic protocol, Bedrock with access keys,
 * shared-credential profiles, the default environment chain or SSO profiles, and a hosted
 * provider. Each test posts a connection, registers a model with register-llm, asks through the
 * process or stream helpers, and then checks the bodies or headers StandIn recorded on the model's
 * route. Connections are replaced within a test, so each register-llm uses the most recently
 * posted one. Failures come back as JSON with an error field and a specific status, which the
 * helpers check through their expected status argument.
 */
using System.Net;
using System.Text.Json;

namespace AlvaVio.Tests;

/// <summary>register-llm, process, process-stream and cancel against the stand-in model services.</summary>
[Collection("StandIn")]
public class ChatTests
{
    private readonly StandInFixture m_fixture;

    public ChatTests(StandInFixture fixture) => m_fixture = fixture;

    [Fact]
    public async Task FoundryOpenAiDeploymentAnswersProcessAndStream()
    {
        using ServiceProcess service = m_fixture.StartService();
        // FoundryApiKeyConnection targets StandIn's URL with an API key. The connection echoed by
        // register-llm reports that URL with a trailing slash.
        await service.PostAsync("/api/agent/connection", m_fixture.FoundryApiKeyConnection());
        JsonElement init = await service.PostAsync("/api/agent/register-llm", new { modelName = "gpt-chat", instructions = "Answer briefly.", applicationName = "tests" });
        JsonElement connection = init.GetProperty("connection");
        Assert.Equal("AzureAiFoundry", connection.GetProperty("providerType").GetString());
        Assert.Equal("ApiKey", connection.GetProperty("authMode").GetString());
        Assert.Equal(m_fixture.StandIn.Url + "/", connection.GetProperty("endpoint").GetString());
        Assert.Equal("gpt-chat", connection.GetProperty("modelName").GetString());

        // After Trim, Response holds only "echo: what is SQL?", so the Suggested questions block
        // is split off the answer. Each line inside the tags becomes one SuggestedQuestions entry,
        // two here. ResponseType 0 marks this normal answer, against 1 for the hosted refusal
        // below.
        JsonElement result = await service.AskAsync("what is SQL?\n<Suggested questions>\nWhat is a join?\nWhat is an index?\n</Suggested questions>");
        Assert.Equal(0, result.GetProperty("ResponseType").GetInt32());
        Assert.Equal("echo: what is SQL?", result.GetProperty("Response").GetString()!.Trim());
        Assert.Equal(new[] { "What is a join?", "What is an index?" }, result.GetProperty("SuggestedQuestions").EnumerateArray().Select(q => q.GetString()));

        // The stream must arrive in more than one chunk, and the chunks joined without separators
        // must equal the whole answer.
        string[] chunks = await service.AskStreamAsync("stream this please");
        Assert.True(chunks.Length > 1);
        Assert.Equal("echo: stream this please", string.Concat(chunks));
        // gpt-chat is served over the OpenAI-style deployments path, and the streamed prompt must
        // appear in one of those request bodies.
        JsonElement[] calls = await m_fixture.StandIn.RequestsAsync("/openai/deployments/gpt-chat/chat/completions");
        Assert.Contains(calls, c => c.GetProperty("body").GetString()!.Contains("stream this please"));
    }

    [Fact]
    public async Task FoundryAnthropicDeploymentIsProbedAndAnswers()
    {
        using ServiceProcess service = m_fixture.StartService();
        await service.PostAsync("/api/agent/connection", m_fixture.FoundryApiKeyConnection());
        // With the same API-key connection, claude-chat ends up on the Anthropic messages route,
        // as the recorded calls below show.
        await service.PostAsync("/api/agent/register-llm", new { modelName = "claude-chat", instructions = "Answer briefly." });

        JsonElement result = await service.AskAsync("hello claude");
        Assert.Equal("echo: hello claude", result.GetProperty("Response").GetString());
        Assert.Equal("echo: hello claude streamed", string.Concat(await service.AskStreamAsync("hello claude streamed")));
        JsonElement[] calls = await m_fixture.StandIn.RequestsAsync("/anthropic/v1/messages");
        // With API-key auth, Anthropic calls carry the Foundry key in x-api-key. This differs from
        // Entra sign-in, which sends a Bearer authorization header.
        Assert.Contains(calls, c => c.GetProperty("body").GetString()!.Contains("hello claude streamed")
            && c.GetProperty("headers").GetProperty("x-api-key").GetString() == StandInFixture.FoundryKey);
    }

    [Fact]
    public async Task BedrockAnswersWithAccessKeyProfileAndDefaultChain()
    {
        // The credentials file holds only a [tests] profile, while the environment variables hold
        // other keys for the default chain. Each auth mode therefore reads distinct credentials.
        string credentials = Path.Combine(Directory.CreateTempSubdirectory().FullName, "credentials");
        File.WriteAllText(credentials, "[tests]\naws_access_key_id = AKIAPROFILE\naws_secret_access_key = profile-secret\n");
        using ServiceProcess service = m_fixture.StartService(new Dictionary<string, string>
        {
            ["AWS_SHARED_CREDENTIALS_FILE"] = credentials,
            ["AWS_ACCESS_KEY_ID"] = "AKIADEFAULT",
            ["AWS_SECRET_ACCESS_KEY"] = "default-secret"
        });

        // Access-key mode without awsRegion is rejected with 400 when the connection is posted,
        // before any model is registered.
        JsonElement noRegion = await service.PostAsync("/api/agent/connection",
            new { providerType = "AwsBedrock", authMode = "AwsAccessKey", awsAccessKeyId = "AKIAKEY", awsSecretAccessKey = "key-secret" }, HttpStatusCode.BadRequest);
        Assert.Contains("AwsRegion is required", noRegion.GetProperty("error").GetString());

        await service.PostAsync("/api/agent/connection",
            new { providerType = "AwsBedrock", authMode = "AwsAccessKey", awsRegion = "us-east-1", awsAccessKeyId = "AKIAKEY", awsSecretAccessKey = "key-secret" });
        await service.PostAsync("/api/agent/register-llm", new { modelName = "anthropic.claude-v2", instructions = "Answer briefly." });
        Assert.Equal("echo: hello bedrock", (await service.AskAsync("hello bedrock")).GetProperty("Response").GetString());
        Assert.Equal("echo: hello bedrock streamed", string.Concat(await service.AskStreamAsync("hello bedrock streamed")));
        // Streaming for a Bedrock model goes to converse-stream under the model id, with the
        // prompt in the body.
        Assert.Contains(await m_fixture.StandIn.RequestsAsync("/model/anthropic.claude-v2/converse-stream"),
            c => c.GetProperty("body").GetString()!.Contains("hello bedrock streamed"));

        // AwsProfile reads the named profile from the file set in AWS_SHARED_CREDENTIALS_FILE.
        await service.PostAsync("/api/agent/connection", new { providerType = "AwsBedrock", authMode = "AwsProfile", awsRegion = "us-east-1", awsProfileName = "tests" });
        await service.PostAsync("/api/agent/register-llm", new { modelName = "anthropic.claude-v2", instructions = "Answer briefly." });
        Assert.Equal("echo: from a profile", (await service.AskAsync("from a profile")).GetProperty("Response").GetString());

        // A missing profile is accepted when the connection is posted. It fails only at
        // register-llm, with 500 and the profile name in the error.
        await service.PostAsync("/api/agent/connection", new { providerType = "AwsBedrock", authMode = "AwsProfile", awsRegion = "us-east-1", awsProfileName = "missing" });
        JsonElement missing = await service.PostAsync("/api/agent/register-llm", new { modelName = "anthropic.claude-v2" }, HttpStatusCode.InternalServerError);
        Assert.Contains("AWS profile 'missing' was not found", missing.GetProperty("error").GetString());

        // AwsDefault takes credentials from the standard chain, which here resolves to the
        // AWS_ACCESS_KEY_ID and AWS_SECRET_ACCESS_KEY variables.
        await service.PostAsync("/api/agent/connection", new { providerType = "AwsBedrock", authMode = "AwsDefault", awsRegion = "us-east-1" });
        await service.PostAsync("/api/agent/register-llm", new { modelName = "anthropic.claude-v2", instructions = "Answer briefly." });
        Assert.Equal("echo: from the default chain", (await service.AskAsync("from the default chain")).GetProperty("Response").GetString());
    }

    [Fact]
    public async Task BedrockSignsInThroughAnSsoProfile()
    {
        // A fresh home directory isolates ~/.aws/config and the SSO token cache from the machine's
        // own files.
        string home = Directory.CreateTempSubdirectory("alvavio-home-").FullName;
        Directory.CreateDirectory(Path.Combine(home, ".aws"));
        // Both profiles share the corp sso-session and differ only in role name. ssodenied is
        // expected to fail.
        File.WriteAllText(Path.Combine(home, ".aws", "config"),
            "[profile ssodev]\nsso_session = corp\nsso_account_id = 111122223333\nsso_role_name = BedrockUser\nregion = us-east-1\n\n" +
            "[profile ssodenied]\nsso_session = corp\nsso_account_id = 111122223333\nsso_role_name = AdminUser\nregion = us-east-1\n\n" +
            "[sso-session corp]\nsso_start_url = https://corp.awsapps.example/start\nsso_region = us-east-1\nsso_registration_scopes = sso:account:access\n");
        using ServiceProcess service = m_fixture.StartService(new Dictionary<string, string>
        {
            ["AWS_ENDPOINT_URL_SSO_OIDC"] = m_fixture.StandIn.Url,
            ["AWS_ENDPOINT_URL_SSO"] = m_fixture.StandIn.Url
        }, home);
        // These are the SSO OIDC and portal calls in device-authorization order: register a
        // client, start device authorization, poll for a token, then fetch role credentials. The
        // AWS_ENDPOINT_URL_SSO_OIDC and AWS_ENDPOINT_URL_SSO variables send them to StandIn.
        string[] signIn = { "/client/register", "/device_authorization", "/token", "/federation/credentials" };
        // Counts every recorded request before sign-in, so Skip(before) later keeps only the calls
        // made after this point.
        int before = (await m_fixture.StandIn.GetAsync("/standin/requests")).GetArrayLength();

        await service.PostAsync("/api/agent/connection", new { providerType = "AwsBedrock", authMode = "AwsProfile", awsRegion = "us-east-1", awsProfileName = "ssodev" });
        await service.PostAsync("/api/agent/register-llm", new { modelName = "anthropic.claude-v2", instructions = "Answer briefly." });
        Assert.Equal("echo: signed in", (await service.AskAsync("signed in")).GetProperty("Response").GetString());
        string?[] calls = (await m_fixture.StandIn.GetAsync("/standin/requests")).EnumerateArray().Skip(before)
            .Select(r => r.GetProperty("path").GetString()).Where(p => signIn.Contains(p)).ToArray();
        // Exact sequence equality requires each sign-in step once and in order. A repeated or
        // missing step fails the test.
        Assert.Equal(signIn, calls);
        // A JSON file under ~/.aws/sso/cache shows the SSO token was written to the cache.
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(home, ".aws", "sso", "cache"), "*.json"));

        await service.PostAsync("/api/agent/connection", new { providerType = "AwsBedrock", authMode = "AwsProfile", awsRegion = "us-east-1", awsProfileName = "ssodenied" });
        JsonElement denied = await service.PostAsync("/api/agent/register-llm", new { modelName = "anthropic.claude-v2" }, HttpStatusCode.InternalServerError);
        Assert.Contains("AWS SSO credentials for profile 'ssodenied' could not be obtained", denied.GetProperty("error").GetString());
    }

    [Fact]
    public async Task HostedProviderRefusesAndTheToolDisabledMessageIsShown()
    {
        using ServiceProcess service = m_fixture.StartService();
        // The hosted provider is given only a uri, with no key or auth mode.
        await service.PostAsync("/api/agent/connection", new { providerType = "QuestHosted", uri = m_fixture.StandIn.Url + "/hosted" });
        await service.PostAsync("/api/agent/register-llm", new { modelName = "hosted-model", instructions = "Answer briefly." });

        // The refusal comes back as ResponseType 1 with the default disabled-services text, even
        // though the request reached the hosted route, as checked at the end.
        JsonElement refused = await service.AskAsync("hello");
        Assert.Equal(1, refused.GetProperty("ResponseType").GetInt32());
        Assert.StartsWith("It looks like one or more AI services included in your license may be disabled.", refused.GetProperty("Response").GetString());

        // A configured message replaces the default text on the next refusal. An empty message is
        // rejected with 400.
        await service.PostAsync("/api/agent/configure-tool-disabled-message", new { message = "AI is switched off for this licence." });
        Assert.Equal("AI is switched off for this licence.", (await service.AskAsync("hello")).GetProperty("Response").GetString());
        await service.PostAsync("/api/agent/configure-tool-disabled-message", new { message = "" }, HttpStatusCode.BadRequest);
        Assert.NotEmpty(await m_fixture.StandIn.RequestsAsync("/hosted/openai/deployments/hosted-model/chat/completions"));
    }

    [Fact]
    public async Task CancelEndsTheRunningStream()
    {
        using ServiceProcess service = m_fixture.StartService();
        await service.PostAsync("/api/agent/connection", m_fixture.FoundryApiKeyConnection());
        await service.PostAsync("/api/agent/register-llm", new { modelName = "gpt-chat", instructions = "Answer briefly." });

        // The prompt makes the model wait 30 seconds. The stream is started without awaiting, and
        // the 2-second delay lets it reach the model call before cancel is sent.
        Task<string[]> stream = service.AskStreamAsync("wait 30 then answer");
        await Task.Delay(2000);
        JsonElement cancel = await service.PostAsync("/api/agent/cancel", null);
        Assert.Equal("Request cancelled.", cancel.GetProperty("message").GetString());
        // The stream must end within 20 seconds, well short of the 30-second wait, so cancel cut
        // it off. Its last chunk is a JSON error with errorType Cancelled.
        string[] chunks = await stream.WaitAsync(TimeSpan.FromSeconds(20));
        JsonElement error = JsonDocument.Parse(chunks.Last()).RootElement;
        Assert.Equal("Request cancelled.", error.GetProperty("error").GetString());
        Assert.Equal("Cancelled", error.GetProperty("errorType").GetString());

        // Once the stream has ended, a second cancel finds no active request.
        JsonElement nothing = await service.PostAsync("/api/agent/cancel", null);
        Assert.Equal("No active request to cancel.", nothing.GetProperty("message").GetString());
    }

    [Fact]
    public async Task FoundryErrorsAreMapped()
    {
        using ServiceProcess service = m_fixture.StartService();
        await service.PostAsync("/api/agent/connection", m_fixture.FoundryApiKeyConnection());
        // An unknown deployment under an API key returns 400 saying the protocol is unsupported,
        // because no protocol could be determined for it.
        JsonElement unknown = await service.PostAsync("/api/agent/register-llm", new { modelName = "no-such-deployment" }, HttpStatusCode.BadRequest);
        Assert.Contains("unsupported protocol", unknown.GetProperty("error").GetString());
        // Model listing requires an Entra or service-principal connection, so an API-key
        // connection gets 400 whatever projectId is given.
        JsonElement models = await service.GetAsync("/api/agent/models?projectId=any", HttpStatusCode.BadRequest);
        Assert.Contains("requires AzureAiFoundry with an Entra or service principal auth mode", models.GetProperty("error").GetString());

        // A wrong key is accepted when the connection is posted. Foundry's rejection surfaces at
        // register-llm as a 500.
        await service.PostAsync("/api/agent/connection", m_fixture.FoundryApiKeyConnection("wrong-key"));
        JsonElement rejected = await service.PostAsync("/api/agent/register-llm", new { modelName = "gpt-chat" }, HttpStatusCode.InternalServerError);
        Assert.Contains("Foundry rejected the API key", rejected.GetProperty("error").GetString());
    }
}
