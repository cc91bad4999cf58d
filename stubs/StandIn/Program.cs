// Stand-in for the services that the AI service talks to and that cannot be had here (see
// ChatRoutes.cs). Started as: dotnet run --project stubs/StandIn -- http://127.0.0.1:5100
// It records each request it receives (method, path, headers, body), readable at GET /standin/requests.
using System.Text.Json.Nodes;
using StandIn;

string url = args.Length > 0 ? args[0] : "http://127.0.0.1:5100";
var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls(url);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
HostRoutes.AddMcp(builder.Services);
var app = builder.Build();
var data = StandInData.Load(Path.Combine(AppContext.BaseDirectory, "standin.json"));
var requests = new List<JsonObject>();

app.Use(async (context, next) =>
{
    context.Request.EnableBuffering();
    if (context.Request.Path != "/standin/requests")
    {
        string body = await new StreamReader(context.Request.Body, leaveOpen: true).ReadToEndAsync();
        context.Request.Body.Position = 0;
        var headers = new JsonObject();
        foreach (var header in context.Request.Headers)
        {
            headers[header.Key.ToLowerInvariant()] = header.Value.ToString();
        }
        lock (requests)
        {
            requests.Add(new JsonObject
            {
                ["method"] = context.Request.Method,
                ["path"] = context.Request.Path.Value,
                ["query"] = context.Request.QueryString.Value,
                ["headers"] = headers,
                ["body"] = body
            });
        }
    }
    await next(context);
});

app.MapGet("/standin/requests", () =>
{
    lock (requests)
    {
        return Results.Json(new JsonArray(requests.Select(r => r.DeepClone()).ToArray()));
    }
});

ChatRoutes.Map(app, data);
HostRoutes.Map(app);
EventRoutes.Map(app);

Console.WriteLine($"Stand-in listening on {url}");
app.Run();
