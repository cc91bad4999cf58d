/*
 * Runs the built service as a separate process and checks it from outside over HTTP. The checks
 * cover the exit with an error when no API key is given, which routes are open without the
 * X-Api-Key header, and the tools listed after the three instruction-tool registrations. They also
 * cover how a QuestHosted connection is validated and what POST process answers before any model
 * is registered. Each test after the first starts its own service through
 * ServiceProcess.StartService, which waits for the health route and stops the process on dispose.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;

namespace AlvaVio.Tests;

/// <summary>The service's start, its API-key check, the built-in instruction tools and the connection rules.</summary>
public class ServiceTests
{
    [Fact]
    public void WithoutApiKeyTheServiceRefusesToStart()
    {
        // Built by hand instead of through ServiceProcess, whose constructor waits for the health
        // route and throws as soon as the process exits.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardError = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(ServiceProcess.BuiltDll("AlvaVioMainAi/AlvaVioMainAi"));
        // Only the URL is passed; the API key that StartService adds as the next argument is left
        // out, and that missing key is what the test checks.
        start.ArgumentList.Add($"http://127.0.0.1:{ServiceProcess.FreePort()}");
        using Process process = Process.Start(start)!;
        // Reading standard error to its end returns only once the process closes it, so
        // WaitForExit below just confirms the exit within 60 seconds.
        string error = process.StandardError.ReadToEnd();
        Assert.True(process.WaitForExit(60000));
        Assert.NotEqual(0, process.ExitCode);
        Assert.Contains("API key must be provided as the second argument.", error);
    }

    [Fact]
    public async Task HealthNeedsNoKeyAndEveryOtherRouteChecksIt()
    {
        using ServiceProcess service = ServiceProcess.StartService();
        // Unlike ServiceProcess.Client, this client has no X-Api-Key header, so the requests show
        // what the service does with no key and then with a wrong one.
        using var anonymous = new HttpClient { BaseAddress = new Uri(service.Url) };

        JsonElement health = await ServiceProcess.ReadAsync(await anonymous.GetAsync("/api/agent/health"), HttpStatusCode.OK);
        Assert.Equal("healthy", health.GetProperty("status").GetString());

        JsonElement missing = await ServiceProcess.ReadAsync(await anonymous.GetAsync("/api/agent/tools"), HttpStatusCode.Unauthorized);
        Assert.Contains("API key is required", missing.GetProperty("error").GetString());

        anonymous.DefaultRequestHeaders.Add("X-Api-Key", "wrong-key");
        JsonElement wrong = await ServiceProcess.ReadAsync(await anonymous.GetAsync("/api/agent/tools"), HttpStatusCode.Unauthorized);
        Assert.Contains("Invalid API key", wrong.GetProperty("error").GetString());
    }

    [Fact]
    public async Task RegisteredInstructionToolsAreListed()
    {
        using ServiceProcess service = ServiceProcess.StartService();
        await service.PostAsync("/api/agent/register-ai-explain", null);
        await service.PostAsync("/api/agent/register-ai-optimize", null);
        await service.PostAsync("/api/agent/register-ai-validate", null);

        JsonElement tools = await service.GetAsync("/api/agent/tools");
        string[] names = tools.GetProperty("tools").EnumerateArray().Select(t => t.GetProperty("name").GetString()!).ToArray();
        // Three POSTs registered three tools, so exactly three names are expected, each ending in
        // _function, and no MCP servers, since none was added.
        Assert.Equal(3, names.Length);
        Assert.All(names, name => Assert.EndsWith("_function", name));
        Assert.Empty(tools.GetProperty("mcpServers").EnumerateArray());
    }

    [Fact]
    public async Task HostedConnectionIsValidatedAndItsSignInIsManagedByTheHost()
    {
        using ServiceProcess service = ServiceProcess.StartService();
        // A QuestHosted connection without a uri is refused with 400. Once a uri is given, sign-in
        // answers managedByHost instead of running a sign-in of its own.
        JsonElement invalid = await service.PostAsync("/api/agent/connection", new { providerType = "QuestHosted" }, HttpStatusCode.BadRequest);
        Assert.Contains("Uri is required when provider type is QuestHosted.", invalid.GetProperty("error").GetString());

        await service.PostAsync("/api/agent/connection", new { providerType = "QuestHosted", uri = "http://127.0.0.1:1/hosted" });
        JsonElement signIn = await service.PostAsync("/api/agent/auth/sign-in", new { });
        Assert.Equal("managedByHost", signIn.GetProperty("status").GetString());
    }

    [Fact]
    public async Task ProcessBeforeAnyModelAnswersAnError()
    {
        using ServiceProcess service = ServiceProcess.StartService();
        // The reply carries the agent's answer as a JSON string under result, so it is parsed a
        // second time. ResponseType 1 comes with the not-initialized message.
        JsonElement reply = await service.PostAsync("/api/agent/process", new { requestPayload = "hello" });
        JsonElement result = JsonDocument.Parse(reply.GetProperty("result").GetString()!).RootElement;
        Assert.Equal(1, result.GetProperty("ResponseType").GetInt32());
        Assert.Equal("AI agent is not initialized. Sign in and register a model first.", result.GetProperty("Response").GetString());
    }
}
