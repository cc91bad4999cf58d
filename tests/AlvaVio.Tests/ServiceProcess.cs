using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;

namespace AlvaVio.Tests;

/// <summary>
/// Starts a built program of the solution (the service, or the stand-in) as a process on a free
/// loopback port, with HOME pointed at a temporary folder, and stops it on dispose.
/// </summary>
public sealed class ServiceProcess : IDisposable
{
    public const string ApiKey = "test-key";

    private readonly Process m_process;
    private readonly System.Text.StringBuilder m_output = new();

    public string Url { get; }
    public HttpClient Client { get; }
    public string Home { get; }

    private ServiceProcess(string project, string[] args, string healthPath, IDictionary<string, string>? environment, string? home = null)
    {
        Url = $"http://127.0.0.1:{FreePort()}";
        Home = home ?? Directory.CreateTempSubdirectory("alvavio-home-").FullName;
        // The local application data folder must exist, else .NET answers "" for it and the
        // telemetry queue is written under the working folder.
        Directory.CreateDirectory(Path.Combine(Home, ".local", "share"));
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(BuiltDll(project));
        start.ArgumentList.Add(Url);
        foreach (string arg in args)
        {
            start.ArgumentList.Add(arg);
        }
        start.Environment["HOME"] = Home;
        start.Environment["ASPNETCORE_ENVIRONMENT"] = "Production";
        foreach (var (name, value) in environment ?? new Dictionary<string, string>())
        {
            start.Environment[name] = value;
        }
        m_process = Process.Start(start)!;
        m_process.OutputDataReceived += (_, e) => { lock (m_output) m_output.AppendLine(e.Data); };
        m_process.ErrorDataReceived += (_, e) => { lock (m_output) m_output.AppendLine(e.Data); };
        m_process.BeginOutputReadLine();
        m_process.BeginErrorReadLine();

        Client = new HttpClient { BaseAddress = new Uri(Url), Timeout = TimeSpan.FromSeconds(120) };
        Client.DefaultRequestHeaders.Add("X-Api-Key", ApiKey);
        WaitUntilServing(healthPath);
    }

    /// <summary>Starts the HTTP service with the test API key.</summary>
    public static ServiceProcess StartService(IDictionary<string, string>? environment = null, string? home = null) =>
        new("AlvaVioMainAi/AlvaVioMainAi", new[] { ApiKey }, "/api/agent/health", environment, home);

    /// <summary>Starts the stand-in of stubs/StandIn.</summary>
    public static ServiceProcess StartStandIn(IDictionary<string, string> environment) =>
        new("stubs/StandIn/StandIn", new[] { "https://127.0.0.1:443" }, "/standin/requests", environment);

    /// <summary>The telemetry queue file of a product under a local application data folder.</summary>
    public static string QueueFile(string localAppData, Guid product) =>
        Path.Combine(localAppData, "Quest Software/Reactive.Telemetry", "Serialization", product.ToString(), "serializedTransmitQueue.json");

    /// <summary>The events the stand-in received for a product, from its recorded PUT /events batches.</summary>
    public async Task<List<JsonElement[]>> EventBatchesAsync(Guid product) =>
        (await RequestsAsync("/events"))
            .Where(r => r.GetProperty("headers").GetProperty("x-product-token").GetString() == product.ToString())
            .Select(r => JsonDocument.Parse(r.GetProperty("body").GetString()!).RootElement.EnumerateArray().Select(e => e.Clone()).ToArray())
            .ToList();

    /// <summary>The requests the stand-in received, as it records them.</summary>
    public async Task<JsonElement[]> RequestsAsync(string pathPrefix) =>
        (await GetAsync("/standin/requests")).EnumerateArray()
            .Where(r => r.GetProperty("path").GetString()!.StartsWith(pathPrefix, StringComparison.Ordinal)).ToArray();

    /// <summary>Asks a question through POST process and answers the reply's parsed result.</summary>
    public async Task<JsonElement> AskAsync(string question)
    {
        JsonElement reply = await PostAsync("/api/agent/process", new { requestPayload = question });
        return JsonDocument.Parse(reply.GetProperty("result").GetString()!).RootElement.Clone();
    }

    /// <summary>Asks a question through POST process-stream and answers the data lines' payloads.</summary>
    public async Task<string[]> AskStreamAsync(string question)
    {
        using HttpResponseMessage response = await Client.PostAsJsonAsync("/api/agent/process-stream", new { requestPayload = question });
        string text = await response.Content.ReadAsStringAsync();
        Assert.Equal("text/event-stream", response.Content.Headers.ContentType?.MediaType);
        return text.Split("\n\n", StringSplitOptions.RemoveEmptyEntries).Select(e => e.Substring("data: ".Length)).ToArray();
    }

    public string Output
    {
        get { lock (m_output) return m_output.ToString(); }
    }

    public async Task<JsonElement> PostAsync(string path, object? body, HttpStatusCode expected = HttpStatusCode.OK)
    {
        using HttpResponseMessage response = await Client.PostAsJsonAsync(path, body);
        return await ReadAsync(response, expected);
    }

    public async Task<JsonElement> GetAsync(string path, HttpStatusCode expected = HttpStatusCode.OK)
    {
        using HttpResponseMessage response = await Client.GetAsync(path);
        return await ReadAsync(response, expected);
    }

    public static async Task<JsonElement> ReadAsync(HttpResponseMessage response, HttpStatusCode expected)
    {
        string text = await response.Content.ReadAsStringAsync();
        Assert.True(expected == response.StatusCode, $"{response.RequestMessage?.RequestUri}: expected {expected}, got {response.StatusCode}: {text}");
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>The path of a built program of the solution, in the configuration the tests were built in.</summary>
    public static string BuiltDll(string project)
    {
        string testDir = AppContext.BaseDirectory;
        string configuration = new DirectoryInfo(testDir).Parent!.Name;
        return Path.Combine(RepoRoot, Path.GetDirectoryName(project)!, "bin", configuration, "net10.0", Path.GetFileName(project) + ".dll");
    }

    public static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "AlvaVio.sln")))
            {
                dir = dir.Parent!;
            }
            return dir.FullName;
        }
    }

    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private void WaitUntilServing(string healthPath)
    {
        var watch = Stopwatch.StartNew();
        using var probe = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        while (watch.Elapsed < TimeSpan.FromSeconds(60))
        {
            if (m_process.HasExited)
            {
                throw new InvalidOperationException("The process exited: " + Output);
            }
            try
            {
                if (probe.GetAsync(Url + healthPath).Result.IsSuccessStatusCode)
                {
                    return;
                }
            }
            catch (AggregateException)
            {
            }
            Thread.Sleep(200);
        }
        throw new TimeoutException("Not serving after 60 s: " + Output);
    }

    /// <summary>Stops the process with SIGTERM, as a service manager does, and waits for it.</summary>
    public void Stop()
    {
        if (!m_process.HasExited)
        {
            Process.Start("kill", ["-TERM", m_process.Id.ToString()])!.WaitForExit();
            if (!m_process.WaitForExit(30000))
            {
                m_process.Kill(true);
            }
        }
    }

    public void Dispose()
    {
        Stop();
        Client.Dispose();
        m_process.Dispose();
    }
}
