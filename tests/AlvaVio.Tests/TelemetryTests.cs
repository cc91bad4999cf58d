/*
 * Checks telemetry end to end against the StandIn events server, both through the service's routes
 * and through the library's example program. Each is given the server address by a
 * QuestReactive.json written beside its assembly. The first test reads a running service's queue
 * file under its temporary HOME, stops it with SIGTERM, and then inspects what the StandIn
 * recorded. A second service then shows that turning usage reporting off stops events being
 * queued. The second test runs the example from a copy and checks which event types reached the
 * server.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;

namespace AlvaVio.Tests;

/// <summary>The service's telemetry routes and the telemetry library's example, against the stand-in events server.</summary>
[Collection("StandIn")]
public class TelemetryTests
{
    private readonly StandInFixture m_fixture;

    public TelemetryTests(StandInFixture fixture) => m_fixture = fixture;

    /// <summary>
    /// The configuration the library reads for its events address, aimed at the shared StandIn
    /// process.
    /// </summary>
    private string EventsConfig => JsonSerializer.Serialize(new { EventsUrl = m_fixture.StandIn.Url + "/events" });

    private static JsonElement[] Queue(ServiceProcess service, Guid product)
    {
        // The service's HOME is a temporary folder, and ServiceProcess creates its .local/share
        // before start, so the queue file lives there.
        string file = ServiceProcess.QueueFile(Path.Combine(service.Home, ".local", "share"), product);
        return JsonDocument.Parse(File.ReadAllText(file)).RootElement.EnumerateArray().Select(e => e.Clone()).ToArray();
    }

    [Fact]
    public async Task ServiceReportsToolRegistrationsAndChatsAndFollowsUsageReporting()
    {
        // The library reads the events address from its configuration file beside the assembly.
        string config = Path.Combine(Path.GetDirectoryName(ServiceProcess.BuiltDll("AlvaVioMainAi/AlvaVioMainAi"))!, "QuestReactive.json");
        // Written into the shared build output before any service starts and deleted in finally,
        // because every service started from that build would read it.
        File.WriteAllText(config, EventsConfig);
        try
        {
            Guid product = Guid.NewGuid();
            Guid subProduct = Guid.NewGuid();
            var telemetry = new { productToken = product.ToString(), subProduct = subProduct.ToString(), productVersion = "9.1.0", tier = "BETA", allowUsageReporting = true };
            using (ServiceProcess service = m_fixture.StartService())
            {
                // A productToken or subProduct that is not a GUID is refused with 400 before the
                // valid registration is made.
                await service.PostAsync("/api/agent/register-telemetry", telemetry with { productToken = "not-a-guid" }, HttpStatusCode.BadRequest);
                await service.PostAsync("/api/agent/register-telemetry", telemetry with { subProduct = "not-a-guid" }, HttpStatusCode.BadRequest);
                await service.PostAsync("/api/agent/register-telemetry", telemetry);
                await service.PostAsync("/api/agent/register-ai-explain", null);
                await service.PostAsync("/api/agent/connection", m_fixture.FoundryApiKeyConnection());
                await service.PostAsync("/api/agent/register-llm", new { modelName = "gpt-chat", instructions = "Answer briefly." });
                await service.AskAsync("telemetry question");
                // Two events are queued: the explain registration made after register-telemetry,
                // and the chat question.
                Assert.Equal(2, Queue(service, product).Length);
                // Stopped inside the using block, so the batches below are read from the StandIn
                // without any wait; Dispose then finds the process already exited.
                service.Stop();
            }

            // Batches are picked by product token, so only this test's events are counted.
            JsonElement[] sent = (await m_fixture.StandIn.EventBatchesAsync(product)).SelectMany(b => b).ToArray();
            JsonElement registration = Assert.Single(sent, e => e.GetProperty("Type").GetString() == "Config");
            Assert.Equal("TOOL_REGISTRATION", registration.GetProperty("Text").GetString());
            Assert.Equal("explain_function", registration.GetProperty("Value").GetString());
            JsonElement chat = Assert.Single(sent, e => e.GetProperty("Type").GetString() == "Feature");
            Assert.Equal("PROCESS_QUESTION", chat.GetProperty("Text").GetString());
            Assert.Equal("ClickStream", chat.GetProperty("Value").GetString());
            Assert.Equal("CHAT", chat.GetProperty("AddValues").GetProperty("Category").GetString());
            // Every event carries the subProduct, version and tier given at registration.
            Assert.All(sent, e =>
            {
                Assert.Equal(subProduct.ToString(), e.GetProperty("SubProductToken").GetString());
                Assert.Equal("9.1.0", e.GetProperty("AddValues").GetProperty("ClientVersion").GetString());
                Assert.Equal("BETA", e.GetProperty("AddValues").GetProperty("Tier").GetString());
            });

            Guid secondProduct = Guid.NewGuid();
            using (ServiceProcess service = m_fixture.StartService())
            {
                await service.PostAsync("/api/agent/register-telemetry", telemetry with { productToken = secondProduct.ToString() });
                await service.PostAsync("/api/agent/register-ai-explain", null);
                // With reporting on, explain is queued; while it is off, validate adds nothing;
                // once it is on again, optimize is queued, giving explain then optimize.
                Assert.Single(Queue(service, secondProduct));
                await service.PostAsync("/api/agent/update-usage-reporting", new { allowUsageReporting = false });
                await service.PostAsync("/api/agent/register-ai-validate", null);
                Assert.Single(Queue(service, secondProduct));
                await service.PostAsync("/api/agent/update-usage-reporting", new { allowUsageReporting = true });
                await service.PostAsync("/api/agent/register-ai-optimize", null);
                Assert.Equal(new[] { "explain_function", "optimize_function" }, Queue(service, secondProduct).Select(e => e.GetProperty("Value").GetString()));
            }
        }
        finally
        {
            File.Delete(config);
        }
    }

    [Fact]
    public async Task ExampleSendsEveryEventKindToTheEventsServer()
    {
        // The example runs from a copy, with the events address of this run in its configuration file.
        string built = Path.GetDirectoryName(ServiceProcess.BuiltDll("examples/QuestReactive.Example/QuestReactive.Example"))!;
        // The copy gets its own QuestReactive.json, leaving the build folder unchanged; the fresh
        // HOME gets .local/share so the queue file goes there.
        string copy = Directory.CreateTempSubdirectory("example-").FullName;
        foreach (string file in Directory.GetFiles(built))
        {
            File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
        }
        File.WriteAllText(Path.Combine(copy, "QuestReactive.json"), EventsConfig);
        string home = Directory.CreateTempSubdirectory("example-home-").FullName;
        Directory.CreateDirectory(Path.Combine(home, ".local", "share"));

        Guid product = Guid.NewGuid();
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = copy };
        start.ArgumentList.Add(Path.Combine(copy, "QuestReactive.Example.dll"));
        // The product GUID is passed as an argument so its events can be picked out of what the
        // StandIn recorded.
        start.ArgumentList.Add(product.ToString());
        start.Environment["HOME"] = home;
        using Process process = Process.Start(start)!;
        string output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        Assert.Equal(0, process.ExitCode);
        // The example prints how many events remain; 0 means all were sent before it exited.
        Assert.Contains("0 events left in the queue.", output);

        JsonElement[] sent = (await m_fixture.StandIn.EventBatchesAsync(product)).SelectMany(b => b).ToArray();
        string[] kinds = sent.Select(e => e.GetProperty("Type").GetString()!).Distinct().Order().ToArray();
        // Types are compared as a sorted distinct list, so only whether each kind arrived matters,
        // not how many or in what order.
        Assert.Equal(new[] { "AppStart", "AppStop", "Config", "Exception", "Feature", "Installer", "SystemProfile", "TargetSystemProfile" }, kinds);
        Assert.Equal(new[] { "ButtonClicked", "CustomValue", "Export", "Report", "Theme" },
            sent.Where(e => e.GetProperty("Type").GetString() == "Feature").Select(e => e.GetProperty("Text").GetString()).Distinct().Order());
        Assert.Contains(sent, e => e.GetProperty("Text").GetString() == "DotNetException");
    }
}
