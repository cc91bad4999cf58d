// Stand-in for the services that the AI service talks to and that cannot be had here (see
// ChatRoutes.cs, HostRoutes.cs, EventRoutes.cs, AzureRoutes.cs and AwsSsoRoutes.cs). Started as:
//   dotnet run --project stubs/StandIn -- http://127.0.0.1:5100 [https://127.0.0.1:443]
// The listen URLs are its arguments; an https URL serves the certificate of STANDIN_TLS_CERT and
// STANDIN_TLS_KEY (PEM files, made by stubs/tls-setup.sh).
// It records each request it receives (method, path, headers, body), readable at GET /standin/requests.
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using StandIn;

string[] urls = args.Length > 0 ? args : new[] { "http://127.0.0.1:5100" };
string url = string.Join(", ", urls);
var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls(urls);
if (Environment.GetEnvironmentVariable("STANDIN_TLS_CERT") is { Length: > 0 } certificate)
{
    var serverCertificate = X509Certificate2.CreateFromPemFile(certificate, Environment.GetEnvironmentVariable("STANDIN_TLS_KEY"));
    builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = serverCertificate));
}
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
AzureRoutes.Map(app, data);
AwsSsoRoutes.Map(app, data);

Console.WriteLine($"Stand-in listening on {url}");
app.Run();
