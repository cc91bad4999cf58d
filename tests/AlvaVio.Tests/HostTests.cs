/*
 * Covers how the service calls back into its host and uses external tools. This includes host HTTP
 * endpoints for request headers, tool-invocation reports, exception reports and tools, as well as
 * MCP servers and the conversation history endpoints. Callbacks and tools are registered before
 * register-llm, whose reply lists the MCP servers and tools the new agent received. A prompt of
 * the form "call name {json}" makes the echo model call that tool with those arguments, so the
 * reply shows the tool's result. Tests pause 500 ms before reading the callback bodies StandIn
 * recorded, which gives those posts time to arrive.
 */
using System.Net;
using System.Text.Json;

namespace AlvaVio.Tests;

/// <summary>Tool servers (MCP), host tools, the host's callbacks and conversation history.</summary>
[Collection("StandIn")]
public class HostTests
{
    private readonly StandInFixture m_fixture;

    public HostTests(StandInFixture fixture) => m_fixture = fixture;

    private string StandIn => m_fixture.StandIn.Url;

    /// <summary>
    /// Posts the API-key Foundry connection and registers gpt-chat. The expected argument lets a
    /// caller demand a failure status instead of 200.
    /// </summary>
    private async Task<JsonElement> RegisterFoundryModelAsync(ServiceProcess service, HttpStatusCode expected = HttpStatusCode.OK)
    {
        await service.PostAsync("/api/agent/connection", m_fixture.FoundryApiKeyConnection());
        return await service.PostAsync("/api/agent/register-llm", new { modelName = "gpt-chat", instructions = "Answer briefly." }, expected);
    }

    /// <summary>
    /// Returns the body of every request recorded on the path, from this and other tests alike.
    /// Callers therefore use Contains or Last rather than positions.
    /// </summary>
    private async Task<string[]> BodiesAsync(string path) =>
        (await m_fixture.StandIn.RequestsAsync(path)).Select(r => r.GetProperty("body").GetString()!).ToArray();

    [Fact]
    public async Task McpServerToolsAreListedAndCalledWithTheHostsHeaders()
    {
        using ServiceProcess service = m_fixture.StartService();
        await service.PostAsync("/api/agent/register-header-tool", new { uri = StandIn + "/host/headers" });
        await service.PostAsync("/api/agent/register-tool-invocation-writer", new { uri = StandIn + "/host/tool-invocation" });
        // register-ai-explain adds explain_function, which init lists under tools, separately from
        // the MCP server's tools.
        await service.PostAsync("/api/agent/register-ai-explain", null);
        await service.PostAsync("/api/agent/register-mcp", new { url = StandIn + "/mcp" });
        JsonElement init = await RegisterFoundryModelAsync(service);

        // Exactly one MCP server is reported, with the name, version, url and tool names it
        // announced.
        JsonElement server = Assert.Single(init.GetProperty("mcpServers").EnumerateArray());
        Assert.Equal("standin-tools", server.GetProperty("name").GetString());
        Assert.Equal("1.2.0", server.GetProperty("version").GetString());
        Assert.Equal(StandIn + "/mcp", server.GetProperty("url").GetString());
        Assert.Equal(new[] { "reverse_text", "word_count" }, server.GetProperty("tools").EnumerateArray().Select(t => t.GetString()));
        Assert.Equal(new[] { "explain_function" }, init.GetProperty("tools").EnumerateArray().Select(t => t.GetString()));

        JsonElement tools = await service.GetAsync("/api/agent/tools");
        Assert.Equal(new[] { "explain_function" }, tools.GetProperty("tools").EnumerateArray().Select(t => t.GetProperty("name").GetString()));
        JsonElement group = Assert.Single(tools.GetProperty("mcpServers").EnumerateArray());
        // tools[1] is word_count, given the order asserted above.
        Assert.Equal("Counts the words of a text.", group.GetProperty("tools")[1].GetProperty("description").GetString());

        // "cba-pcm" is "mcp-abc" reversed, which shows the MCP tool actually ran on the given
        // argument.
        JsonElement result = await service.AskAsync("call reverse_text {\"text\":\"mcp-abc\"}");
        Assert.Contains("reverse_text returned:", result.GetProperty("Response").GetString());
        Assert.Contains("cba-pcm", result.GetProperty("Response").GetString());

        JsonElement[] mcpCalls = await m_fixture.StandIn.RequestsAsync("/mcp");
        JsonElement toolCall = mcpCalls.Last(c => c.GetProperty("body").GetString()!.Contains("mcp-abc"));
        // x-standin-url equals the MCP URL, showing that headers from the host's header endpoint
        // for that target were attached to the tool call.
        Assert.Equal(StandIn + "/mcp", toolCall.GetProperty("headers").GetProperty("x-standin-url").GetString());
        await Task.Delay(500);
        // The invocation report must match exactly, with is_mcp true and mcp_url naming the
        // server.
        Assert.Contains(await BodiesAsync("/host/tool-invocation"),
            b => b == $"{{\"tool_name\":\"reverse_text\",\"success\":true,\"is_mcp\":true,\"mcp_url\":\"{StandIn}/mcp\"}}");
    }

    [Fact]
    public async Task UnreachableMcpServerFailsRegistrationReportsItAndKeepsThePreviousAgent()
    {
        using ServiceProcess service = m_fixture.StartService();
        await service.PostAsync("/api/agent/register-exception-writer", new { uri = StandIn + "/host/exception" });
        await RegisterFoundryModelAsync(service);

        // FreePort supplies a port where nothing listens, so the MCP connection fails.
        string deadUrl = $"http://127.0.0.1:{ServiceProcess.FreePort()}/mcp";
        await service.PostAsync("/api/agent/register-mcp", new { url = deadUrl });
        // Registration fails with 500, and mcpFailures lists the dead URL with a non-empty error.
        JsonElement failed = await RegisterFoundryModelAsync(service, HttpStatusCode.InternalServerError);
        JsonElement failure = Assert.Single(failed.GetProperty("mcpFailures").EnumerateArray());
        Assert.Equal(deadUrl, failure.GetProperty("url").GetString());
        Assert.False(string.IsNullOrEmpty(failure.GetProperty("error").GetString()));

        // The agent registered before the failure keeps answering.
        Assert.Equal("echo: still here", (await service.AskAsync("still here")).GetProperty("Response").GetString());
        await Task.Delay(500);
        // The exception writer receives a JSON string that gives the count of failed servers.
        Assert.Contains("\"1 MCP server(s) failed to connect\"", await BodiesAsync("/host/exception"));
    }

    [Fact]
    public async Task HostToolsAreCalledWithAndWithoutSchemas()
    {
        using ServiceProcess service = m_fixture.StartService();
        await service.PostAsync("/api/agent/register-tool-invocation-writer", new { uri = StandIn + "/host/tool-invocation" });
        await service.PostAsync("/api/agent/register-tool", new { url = StandIn + "/host/tool", name = "plain_host_tool", description = "Sends text to the host." });
        string schema = "{\"type\":\"object\",\"properties\":{\"table\":{\"type\":\"string\"},\"limit\":{\"type\":\"integer\"}}}";
        await service.PostAsync("/api/agent/register-tool", new { url = StandIn + "/host/tool", name = "schema_host_tool", description = "Looks up a table.", inputSchema = schema, outputSchema = "{\"type\":\"string\"}" });

        // Each of these returns 400: a missing name, a missing description, an inputSchema that is
        // not valid JSON, and an outputSchema that is not valid JSON.
        foreach (var invalid in new object[]
        {
            new { url = StandIn + "/host/tool", description = "no name" },
            new { url = StandIn + "/host/tool", name = "no_description" },
            new { url = StandIn + "/host/tool", name = "bad_schema", description = "d", inputSchema = "{not json" },
            new { url = StandIn + "/host/tool", name = "bad_output", description = "d", outputSchema = "[1," }
        })
        {
            await service.PostAsync("/api/agent/register-tool", invalid, HttpStatusCode.BadRequest);
        }
        await RegisterFoundryModelAsync(service);

        string plain = (await service.AskAsync("call plain_host_tool {\"content\":\"plain-xyz\"}")).GetProperty("Response").GetString()!;
        // A tool without a schema receives the content argument. "plain-xyz" has 9 characters, and
        // the result is quoted as a JSON string.
        Assert.Equal("plain_host_tool returned: \"host tool received 9 characters: plain-xyz\"", plain);

        string withSchema = (await service.AskAsync("call schema_host_tool {\"table\":\"orders-xyz\",\"limit\":5}")).GetProperty("Response").GetString()!;
        Assert.StartsWith("schema_host_tool returned: \"host tool received", withSchema);
        // With an inputSchema, the model's argument object is posted as the body, so table stays a
        // string and limit stays the integer 5.
        string content = (await BodiesAsync("/host/tool")).Last(b => b.Contains("orders-xyz"));
        JsonElement arguments = JsonDocument.Parse(content).RootElement;
        Assert.Equal("orders-xyz", arguments.GetProperty("table").GetString());
        Assert.Equal(5, arguments.GetProperty("limit").GetInt32());

        await Task.Delay(500);
        string[] invocations = await BodiesAsync("/host/tool-invocation");
        // Host tools report is_mcp false and a null mcp_url.
        Assert.Contains("{\"tool_name\":\"plain_host_tool\",\"success\":true,\"is_mcp\":false,\"mcp_url\":null}", invocations);
        Assert.Contains("{\"tool_name\":\"schema_host_tool\",\"success\":true,\"is_mcp\":false,\"mcp_url\":null}", invocations);
    }

    [Fact]
    public async Task HostHeadersReachTheHostedProvider()
    {
        using ServiceProcess service = m_fixture.StartService();
        await service.PostAsync("/api/agent/register-header-tool", new { uri = StandIn + "/host/headers" });
        string hosted = StandIn + "/hosted/headers-test";
        // The hosted uri includes a path, and the model calls go beneath it, as the recorded path
        // below shows.
        await service.PostAsync("/api/agent/connection", new { providerType = "QuestHosted", uri = hosted });
        await service.PostAsync("/api/agent/register-llm", new { modelName = "hosted-model", instructions = "Answer briefly." });
        await service.AskAsync("hello");

        JsonElement call = (await m_fixture.StandIn.RequestsAsync("/hosted/headers-test/openai/deployments/hosted-model")).Last();
        Assert.Equal(hosted, call.GetProperty("headers").GetProperty("x-standin-url").GetString());
        // The hosted call carries the header tool's headers for its URL and no api-key header.
        Assert.False(call.GetProperty("headers").TryGetProperty("api-key", out _));
    }

    [Fact]
    public async Task HistoryStartsNewConversationsAndReportsHistoryThatDoesNotParse()
    {
        using ServiceProcess service = m_fixture.StartService();
        await service.PostAsync("/api/agent/register-exception-writer", new { uri = StandIn + "/host/exception" });
        await service.PostAsync("/api/agent/register-header-tool", new { uri = StandIn + "/host/headers" });
        // start-conversation before any model is registered fails with 500 and the not-initialized
        // message.
        JsonElement early = await service.PostAsync("/api/agent/history/start-conversation", new { }, HttpStatusCode.InternalServerError);
        Assert.Contains("AI agent has not been initialized.", early.GetProperty("error").GetString());

        await RegisterFoundryModelAsync(service);
        await service.AskAsync("first-turn-h1");
        await service.AskAsync("second-turn-h1");
        // The second request's body contains the first turn, so history is sent with each call.
        Assert.Contains(await BodiesAsync("/openai/deployments/gpt-chat"), b => b.Contains("second-turn-h1") && b.Contains("first-turn-h1"));

        // Starting a conversation with no body clears history, so the third request no longer
        // carries the first turn.
        await service.PostAsync("/api/agent/history/start-conversation", null);
        await service.AskAsync("third-turn-h1");
        string third = (await BodiesAsync("/openai/deployments/gpt-chat")).Last(b => b.Contains("third-turn-h1"));
        Assert.DoesNotContain("first-turn-h1", third);

        // History that does not parse still starts an empty conversation. The System.Text.Json
        // parse message is sent to the exception writer.
        await service.PostAsync("/api/agent/history/start-conversation", new { historyJson = "{broken-history-h1" });
        await service.AskAsync("fourth-turn-h1");
        string fourth = (await BodiesAsync("/openai/deployments/gpt-chat")).Last(b => b.Contains("fourth-turn-h1"));
        Assert.DoesNotContain("third-turn-h1", fourth);
        await Task.Delay(500);
        Assert.Contains(await BodiesAsync("/host/exception"), b => b.Contains("is an invalid start of a property name"));

        string historyUrl = "http://127.0.0.1:1/history-h1";
        await service.PostAsync("/api/agent/history/add-service-url", new { url = historyUrl });
        Assert.Equal("Sessions retrieved.", (await service.GetAsync("/api/agent/history/sessions")).GetProperty("message").GetString());
        using HttpResponseMessage deleted = await service.Client.DeleteAsync("/api/agent/history/sessions/" + Guid.NewGuid());
        Assert.Equal("Session deleted.", (await ServiceProcess.ReadAsync(deleted, HttpStatusCode.OK)).GetProperty("message").GetString());
        // The header tool is asked for this URL exactly twice, once for listing sessions and once
        // for deleting one. Each request body is the URL as a JSON string.
        Assert.Equal(2, (await BodiesAsync("/host/headers")).Count(b => b == $"\"{historyUrl}\""));
    }
}
