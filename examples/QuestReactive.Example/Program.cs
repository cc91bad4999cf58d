// What a caller of the telemetry library does: get the instance for its product, opt in, start the
// transmit queue, report one event of each kind, then stop the queue and flush what is left.
// The events address comes from QuestReactive.json beside the program.
using Quest.Reactive;

Guid product = args.Length > 0 ? Guid.Parse(args[0]) : Guid.NewGuid();
Guid subProduct = Guid.NewGuid();
const string version = "1.0.0";
const string tier = "DEV";
var values = new Dictionary<string, string> { ["Example.Run"] = DateTime.UtcNow.ToString("o") };

ReactiveTelemetry telemetry = ReactiveTelemetry.Get(product);
telemetry.SetOptInState(true);
telemetry.ActivateTransmitQueue();

Guid app = telemetry.AppStartEvent(subProduct, DateTime.UtcNow, version, tier, values);
Guid feature = telemetry.FeatureEnterEvent(subProduct, DateTime.UtcNow, "Example", "Report", version, tier, values);
telemetry.FeatureExitEvent(subProduct, feature, DateTime.UtcNow, "Example", "Report", version, tier, values);
telemetry.FeatureChangeEvent(subProduct, DateTime.UtcNow, "Example", "Theme", "Light", "Dark", version, tier, values);
telemetry.FeatureClickStreamEvent(subProduct, DateTime.UtcNow, "Example", "ButtonClicked", version, tier, values);
telemetry.FeatureCustomEvent(subProduct, DateTime.UtcNow, "CustomValue", version, tier, values);
telemetry.FeatureEvent(subProduct, DateTime.UtcNow, "Example", "Export", FeatureEventType.Custom, version, tier, values);
telemetry.ConfigEvent(subProduct, DateTime.UtcNow, "Setting", "On", version, tier, values);
telemetry.SystemProfileEvent(subProduct, DateTime.UtcNow, version, tier, values);
telemetry.TargetSystemProfileEvent(subProduct, DateTime.UtcNow, "Database", "Sales", "19c", version, tier, values);
telemetry.PerformanceEvent(subProduct, DateTime.UtcNow, new[] { "Processor" }, version, tier, values);
telemetry.ExceptionEvent(subProduct, DateTime.UtcNow, "Example failure", "Thrown on purpose", version, tier, values);
try
{
    throw new InvalidOperationException("Example .NET exception");
}
catch (InvalidOperationException exception)
{
    // Thrown, so that the event carries its target site and stack trace.
    telemetry.DotNetExceptionEvent(subProduct, DateTime.UtcNow, exception, version, tier, values);
}
Guid installer = telemetry.InstallerStartEvent(subProduct, version, tier, values);
telemetry.InstallerCancelEvent(subProduct, installer, version, tier, "Welcome", values);
telemetry.InstallerFailEvent(subProduct, installer, version, tier, "1603", "Example failure", values);
telemetry.InstallerSuccessEvent(subProduct, installer, version, tier, values);
telemetry.InstallerException(subProduct, version, tier, "Example installer exception", "Thrown on purpose", values);
telemetry.AppStopEvent(subProduct, app, DateTime.UtcNow, version, tier, values);

Console.WriteLine($"Queued {telemetry.GetQueueCount()} events for product {product}.");
telemetry.DeactivateTransmitQueue(true, TimeSpan.FromSeconds(30));
Console.WriteLine($"{telemetry.GetQueueCount()} events left in the queue.");
