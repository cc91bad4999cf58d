/*
 * Drives the ReactiveTelemetry library inside the test process, with the StandIn process as the
 * events server. The tests check opt-in filtering, the count and interval thresholds, batches of
 * twenty, the queue file under XDG_DATA_HOME, argument checks, feature durations and the system
 * profile. Each test takes a fresh product GUID, so its queue file and the batches the StandIn
 * records for it stay apart from other tests. Events reach the StandIn in the background, so tests
 * poll its recorded requests instead of asserting right after a send.
 */
using System.Text.Json;
using Quest.Reactive;

namespace AlvaVio.Tests;

/// <summary>The telemetry library through its own calls: opt-in, thresholds, batches, the queue file, checks and profiles.</summary>
[Collection("StandIn")]
public class TelemetryLibraryTests
{
    /// <summary>
    /// Created once per test run and shared by every test of the class; the static constructor
    /// points XDG_DATA_HOME at it.
    /// </summary>
    private static readonly string s_dataHome = Directory.CreateTempSubdirectory("reactive-data-").FullName;
    private static readonly Dictionary<string, string> s_none = new();
    private readonly StandInFixture m_fixture;
    private readonly Guid m_subProduct = Guid.NewGuid();

    /// <summary>
    /// A static constructor runs before the first instance, so the variable is set before any test
    /// calls ReactiveTelemetry.Get. Every queue file then lands under s_dataHome, where
    /// QueueFile(product) looks for it.
    /// </summary>
    static TelemetryLibraryTests()
    {
        // The library keeps its queue under the local application data folder: a temporary one here.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", s_dataHome);
    }

    public TelemetryLibraryTests(StandInFixture fixture)
    {
        m_fixture = fixture;
        // Rewritten before each test because BatchThatCannotBeSentStaysInTheQueueAndItsFile points
        // the file at an address nothing answers; without this, later tests would inherit that
        // address.
        UseEventsUrl(fixture.StandIn.Url + "/events");
    }

    /// <summary>The events address that instances made from here on read from QuestReactive.json.</summary>
    private static void UseEventsUrl(string url) =>
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "QuestReactive.json"), JsonSerializer.Serialize(new { EventsUrl = url }));

    /// <summary>
    /// Reads the file the library keeps for one product's queue; elements are cloned so they stay
    /// usable after the JsonDocument is dropped.
    /// </summary>
    private static JsonElement[] QueueFile(Guid product) =>
        JsonDocument.Parse(File.ReadAllText(ServiceProcess.QueueFile(s_dataHome, product))).RootElement.EnumerateArray().Select(e => e.Clone()).ToArray();

    private void Config(ReactiveTelemetry telemetry, string value) =>
        telemetry.ConfigEvent(m_subProduct, DateTime.UtcNow, "Setting", value, "1.0", "DEV", s_none);

    private async Task<List<JsonElement[]>> WaitForEventsAsync(Guid product, int count)
    {
        // Polls for about 15 seconds at least: 150 tries with 100 ms between them, plus the time
        // of each request.
        for (int i = 0; i < 150; i++)
        {
            List<JsonElement[]> batches = await m_fixture.StandIn.EventBatchesAsync(product);
            // Events are summed across batches, so the wait ends once at least count events
            // arrived, however they were split.
            if (batches.Sum(b => b.Length) >= count)
            {
                return batches;
            }
            await Task.Delay(100);
        }
        throw new TimeoutException($"Fewer than {count} events of {product} reached the stand-in.");
    }

    [Fact]
    public void EventsAreQueuedOnlyWhileOptedIn()
    {
        ReactiveTelemetry telemetry = ReactiveTelemetry.Get(Guid.NewGuid());
        // Before SetOptInState(true) the event is dropped, and after opting out the one kept event
        // stays, so the count goes 0, 1, 1.
        Config(telemetry, "dropped");
        Assert.Equal(0, telemetry.GetQueueCount());
        telemetry.SetOptInState(true);
        Config(telemetry, "kept");
        Assert.Equal(1, telemetry.GetQueueCount());
        telemetry.SetOptInState(false);
        Config(telemetry, "dropped again");
        Assert.Equal(1, telemetry.GetQueueCount());
    }

    [Fact]
    public async Task QueueIsSentInBatchesOfTwentyOnceTheCountThresholdIsPassed()
    {
        Guid product = Guid.NewGuid();
        ReactiveTelemetry telemetry = ReactiveTelemetry.Get(product);
        telemetry.SetOptInState(true);
        // With 45 events, batches of 20 and a count threshold of 10, activation sends 20 and 20
        // and leaves 5, which is under the threshold.
        for (int i = 0; i < 45; i++)
        {
            Config(telemetry, "value " + i);
        }
        // Nothing is sent before ActivateTransmitQueue, so the file still holds all 45.
        Assert.Equal(45, QueueFile(product).Length);
        telemetry.ActivateTransmitQueue();

        List<JsonElement[]> batches = await WaitForEventsAsync(product, 40);
        Assert.Equal(new[] { 20, 20 }, batches.Select(b => b.Length));
        Assert.Equal("value 0", batches[0][0].GetProperty("Value").GetString());
        // The last five are under the count threshold of 10 and wait for the interval.
        Assert.Equal(5, QueueFile(product).Length);
        // Deactivating with true sends the remaining 5 as a third batch within the 10 seconds
        // given, leaving the file empty.
        telemetry.DeactivateTransmitQueue(true, TimeSpan.FromSeconds(10));
        Assert.Equal(new[] { 20, 20, 5 }, (await WaitForEventsAsync(product, 45)).Select(b => b.Length));
        Assert.Empty(QueueFile(product));
    }

    [Fact]
    public async Task QueueIsSentOnceTheIntervalThresholdHasPassed()
    {
        Guid product = Guid.NewGuid();
        ReactiveTelemetry telemetry = ReactiveTelemetry.Get(product);
        // 5000 ms is accepted while 4999 throws further down. One event is under the count
        // threshold, so after 2 seconds nothing has arrived and it is sent only when the interval
        // passes.
        telemetry.SetQueueSendIntervalThreshold(5000);
        telemetry.SetOptInState(true);
        telemetry.ActivateTransmitQueue();
        Config(telemetry, "after the interval");
        await Task.Delay(2000);
        Assert.Empty(await m_fixture.StandIn.EventBatchesAsync(product));
        JsonElement sent = Assert.Single((await WaitForEventsAsync(product, 1)).SelectMany(b => b));
        Assert.Equal("after the interval", sent.GetProperty("Value").GetString());
        telemetry.DeactivateTransmitQueue(false);
    }

    [Fact]
    public void BatchThatCannotBeSentStaysInTheQueueAndItsFile()
    {
        // Nothing answers this address, so every attempt of the flush fails.
        UseEventsUrl(m_fixture.StandIn.Url + "/no-events");
        Guid product = Guid.NewGuid();
        ReactiveTelemetry telemetry = ReactiveTelemetry.Get(product);
        telemetry.SetOptInState(true);
        Config(telemetry, "kept 1");
        Config(telemetry, "kept 2");
        telemetry.ActivateTransmitQueue();
        // The flush gets 60 seconds, but every attempt fails, so both events stay in memory and in
        // the file in the order they were queued.
        telemetry.DeactivateTransmitQueue(true, TimeSpan.FromSeconds(60));
        Assert.Equal(2, telemetry.GetQueueCount());
        Assert.Equal(new[] { "kept 1", "kept 2" }, QueueFile(product).Select(e => e.GetProperty("Value").GetString()));
    }

    [Fact]
    public async Task NewInstanceSendsWhatAnEarlierOneLeftInTheQueueFile()
    {
        Guid product = Guid.NewGuid();
        ReactiveTelemetry first = ReactiveTelemetry.Get(product);
        first.SetOptInState(true);
        Config(first, "left behind 1");
        Config(first, "left behind 2");
        // Close drops the instance for this product, so the next Get builds a new one, which loads
        // the two events the first left in the file.
        first.Close(product);

        ReactiveTelemetry second = ReactiveTelemetry.Get(product);
        Assert.NotSame(first, second);
        // The new instance counts the loaded events even before it opts in.
        Assert.Equal(2, second.GetQueueCount());
        second.SetOptInState(true);
        second.ActivateTransmitQueue();
        second.DeactivateTransmitQueue(true, TimeSpan.FromSeconds(10));
        Assert.Equal(new[] { "left behind 1", "left behind 2" },
            (await WaitForEventsAsync(product, 2)).SelectMany(b => b).Select(e => e.GetProperty("Value").GetString()));
    }

    [Fact]
    public void SettersAndEventsRejectInvalidValues()
    {
        ReactiveTelemetry telemetry = ReactiveTelemetry.Get(Guid.NewGuid());
        // Each setter throws InvalidOperationException for its out-of-range value: a size limit of
        // 0, an interval under 5000 ms and a count threshold of 0. The values 1, 5000 and 1 are
        // taken.
        Assert.Throws<InvalidOperationException>(() => telemetry.SetQueueSizeLimit(0));
        Assert.Throws<InvalidOperationException>(() => telemetry.SetQueueSendIntervalThreshold(4999));
        Assert.Throws<InvalidOperationException>(() => telemetry.SetQueueSendCountThreshold(0));
        telemetry.SetQueueSizeLimit(1);
        telemetry.SetQueueSendIntervalThreshold(5000);
        telemetry.SetQueueSendCountThreshold(1);
        Assert.Equal(1, telemetry.GetQueueSizeLimit());

        telemetry.SetOptInState(true);
        // A local DateTime is rejected, as is an extra-value key with a space or "!". The key
        // Good.key_1-a, with a dot, underscore, digit and hyphen, is taken, so exactly one event
        // is queued.
        Assert.Throws<ArgumentException>(() => telemetry.ConfigEvent(m_subProduct, DateTime.Now, "Setting", "local time", "1.0", "DEV", s_none));
        Assert.Throws<ArgumentException>(() => telemetry.ConfigEvent(m_subProduct, DateTime.UtcNow, "Setting", "bad key", "1.0", "DEV",
            new Dictionary<string, string> { ["bad key!"] = "x" }));
        telemetry.ConfigEvent(m_subProduct, DateTime.UtcNow, "Setting", "good key", "1.0", "DEV", new Dictionary<string, string> { ["Good.key_1-a"] = "x" });
        Assert.Equal(1, telemetry.GetQueueCount());
    }

    [Fact]
    public async Task DurationsComeFromTheStartTokenAndAreZeroForAnUnknownOne()
    {
        Guid product = Guid.NewGuid();
        ReactiveTelemetry telemetry = ReactiveTelemetry.Get(product);
        telemetry.SetOptInState(true);
        // FeatureEnterEvent returns a token. The first exit with it gets a duration of at least
        // the 50 ms delay; the second exit with the same token is treated as unknown and gets
        // zero.
        Guid token = telemetry.FeatureEnterEvent(m_subProduct, DateTime.UtcNow, "Timed", "1.0", "DEV", s_none);
        await Task.Delay(50);
        telemetry.FeatureExitEvent(m_subProduct, token, DateTime.UtcNow, "Timed", "1.0", "DEV", s_none);
        telemetry.FeatureExitEvent(m_subProduct, token, DateTime.UtcNow, "Timed", "1.0", "DEV", s_none);

        // Only Exit events are taken, in queue order, so durations[0] belongs to the first exit.
        string[] durations = QueueFile(product).Where(e => e.GetProperty("Value").GetString() == "Exit")
            .Select(e => e.GetProperty("AddValues").GetProperty("Duration").GetString()!).ToArray();
        Assert.Equal(2, durations.Length);
        Assert.True(double.Parse(durations[0], System.Globalization.CultureInfo.InvariantCulture) >= 50, durations[0]);
        // "0.00" in the fixed en-US format; ICU's en-US data here gives three decimals.
        Assert.Matches(@"^0\.000?$", durations[1]);
    }

    [Fact]
    public void SystemProfileOnLinuxSendsItsCollectorsEvents()
    {
        Guid product = Guid.NewGuid();
        ReactiveTelemetry telemetry = ReactiveTelemetry.Get(product);
        telemetry.SetOptInState(true);
        // One call queues several SystemProfile events, one per collector named in Text; the
        // Processors event must carry more than two extra values.
        telemetry.SystemProfileEvent(m_subProduct, DateTime.UtcNow, "1.0", "DEV", s_none);

        JsonElement[] events = QueueFile(product);
        Assert.All(events, e => Assert.Equal("SystemProfile", e.GetProperty("Type").GetString()));
        string[] texts = events.Select(e => e.GetProperty("Text").GetString()!).ToArray();
        foreach (string expected in new[] { "Processors", "OS", "LogicalDisks", "PhysicalMemory", "NetworkAdapters", "Locale" })
        {
            Assert.Contains(expected, texts);
        }
        JsonElement processors = events.Single(e => e.GetProperty("Text").GetString() == "Processors");
        Assert.True(processors.GetProperty("AddValues").EnumerateObject().Count() > 2);
    }
}
