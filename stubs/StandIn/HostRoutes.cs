// Stand-in for the host program's side: the HTTP callbacks it registers with the service (headers
// for a URL, exception writer, tool-invocation writer, a host tool) and an MCP tool server at /mcp
// (the real ModelContextProtocol.AspNetCore package) with two tools that compute from their input.
// Every request is recorded by Program.cs for GET /standin/requests.
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Server;

namespace StandIn;

public static class HostRoutes
{
    public static void Map(WebApplication app)
    {
        // Receives the JSON string of a URL; answers the headers the host gives for it.
        app.MapPost("/host/headers", async (HttpContext context) =>
        {
            string url = JsonSerializer.Deserialize<string>(await new StreamReader(context.Request.Body).ReadToEndAsync()) ?? "";
            return Results.Json(new Dictionary<string, string> { ["X-StandIn-Url"] = url, ["X-StandIn-Host"] = new Uri(url).Host });
        });

        // Receives the tool's content as the body; answers a JSON string computed from it.
        app.MapPost("/host/tool", async (HttpContext context) =>
        {
            string content = await new StreamReader(context.Request.Body).ReadToEndAsync();
            return Results.Json($"host tool received {content.Length} characters: {content}");
        });

        app.MapPost("/host/exception", () => Results.Ok());
        app.MapPost("/host/tool-invocation", () => Results.Ok());

        app.MapMcp("/mcp");
    }

    public static void AddMcp(IServiceCollection services)
    {
        services.AddMcpServer(options => options.ServerInfo = new() { Name = "standin-tools", Version = "1.2.0" })
            .WithHttpTransport()
            .WithTools<StandInTools>();
    }
}

[McpServerToolType]
public sealed class StandInTools
{
    [McpServerTool(Name = "word_count"), Description("Counts the words of a text.")]
    public static int WordCount([Description("The text")] string text) =>
        text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

    [McpServerTool(Name = "reverse_text"), Description("Reverses the characters of a text.")]
    public static string ReverseText([Description("The text")] string text) => new(text.Reverse().ToArray());
}
