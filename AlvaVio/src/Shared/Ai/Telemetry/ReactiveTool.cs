using Quest.Reactive;

namespace AlvaVio.Shared.Ai.Telemetry;

/// <summary>
/// Provides telemetry functionality for tracking feature usage and tool registrations through Reactive.
/// </summary>
public static class ReactiveTool
{
	#region Fields

	/// <summary>
	/// Only s_initialized is volatile. Init reads it without the lock, so an already-initialised
	/// call skips locking entirely.
	/// </summary>
	private static TelemetryConfig? s_config;
	private static volatile bool s_initialized;
	private static ReactiveTelemetry? s_telemetry;
	private static Guid s_productToken;
	private static Guid s_subProduct;
	private static readonly object s_lock = new();
	private static string s_productVersion = string.Empty;
	private static string s_tier = string.Empty;
	private static readonly Dictionary<string, string> s_additionalValues = [];

	#endregion Fields

	#region Public Methods

	/// <summary>
	/// Adds a telemetry entry to record a feature usage event with category and item details.
	/// </summary>
	public static void AddEntry(string category, string item)
	{
		Init();
		// When reporting is off or the config is incomplete, Init leaves s_telemetry null and the
		// event is dropped silently.
		s_telemetry?.FeatureClickStreamEvent(
			s_subProduct,
			DateTime.UtcNow,
			category,
			item,
			s_productVersion,
			s_tier,
			s_additionalValues);
	}

	/// <summary>
	/// Records the registration of a tool.
	/// </summary>
	public static void AddToolRegistration(string toolName)
	{
		Init();
		s_telemetry?.ConfigEvent(
			s_subProduct,
			DateTime.UtcNow,
			TelemetryCategories.TOOL_REGISTRATION,
			toolName,
			s_productVersion,
			s_tier,
			s_additionalValues);
	}

	/// <summary>
	/// Closes the telemetry instance and releases all associated resources.
	/// </summary>
	public static void Close()
	{
		lock (s_lock)
		{
			if (s_telemetry is null) return;

			// Queued items get up to 10 seconds to be sent before the instance is closed.
			s_telemetry.DeactivateTransmitQueue(waitForFlush: true, TimeSpan.FromSeconds(10));
			s_telemetry.Close(s_productToken);
			s_telemetry = null;
			// Clearing the flag lets the next AddEntry initialise again from the cached config.
			s_initialized = false;
		}
	}

	/// <summary>
	/// Updates the telemetry configuration and closes the existing instance to allow re-initialization.
	/// </summary>
	public static void Configure(TelemetryConfig config)
	{
		lock (s_lock)
		{
			if (s_telemetry is not null)
			{
				// An existing instance is flushed and closed so the next Init picks up the new
				// product token and values.
				s_telemetry.DeactivateTransmitQueue(waitForFlush: true, TimeSpan.FromSeconds(5));
				s_telemetry.Close(s_productToken);
				s_telemetry = null;
			}

			s_config = config;
			s_initialized = false;
		}
	}

	/// <summary>
	/// Updates the telemetry opt-in state.
	/// </summary>
	public static void UpdateOptInState(bool sendStats)
	{
		lock (s_lock)
		{
			// Mirror the new value onto the cached config before any init runs (covers the combined
			// Configure + opt-in call at startup, where the opt-in fires first).
			if (s_config is not null)
				s_config.AllowUsageReporting = sendStats;

			if (s_telemetry is not null)
			{
				// A live instance is switched in place. Opting out keeps it open but disabled.
				s_telemetry.SetOptInState(sendStats);
				return;
			}

			// Telemetry not active (startup, or it was closed because reporting was off). Only retry
			// initialization when opting IN; a later transition from off -> on, with no intervening
			// Configure, would otherwise stay permanently disabled because s_initialized is sticky.
			if (sendStats)
				s_initialized = false;
		}
	}

	#endregion Public Methods

	#region Private Methods

	/// <summary>
	/// Double-checked: the quick check without the lock is the hot path, and the check inside the
	/// lock stops two threads from both initialising.
	/// </summary>
	private static void Init()
	{
		if (s_initialized) return;

		lock (s_lock)
		{
			if (s_initialized) return;

			var config = Volatile.Read(ref s_config);
			// s_initialized stays false here, so every call retries until a usable config arrives.
			if (config is null || !config.AllowUsageReporting || config.ProductToken == Guid.Empty) return;

			s_productToken = config.ProductToken;
			s_subProduct = config.SubProduct;
			s_productVersion = config.ProductVersion;
			s_tier = config.Tier;
			s_telemetry = ReactiveTelemetry.Get(s_productToken);
			// Opt-in is forced on because getting this far needs AllowUsageReporting to be true.
			s_telemetry.SetOptInState(true);
			s_telemetry.ActivateTransmitQueue();
			s_initialized = true;
		}
	}

	#endregion Private Methods
}

/// <summary>
/// Configuration for the Reactive telemetry.
/// </summary>
public sealed class TelemetryConfig
{
	#region Properties

	public bool AllowUsageReporting { get; set; }
	public Guid ProductToken { get; set; }
	public Guid SubProduct { get; set; }
	public string ProductVersion { get; set; } = string.Empty;
	public string Tier { get; set; } = string.Empty;

	#endregion Properties
}
