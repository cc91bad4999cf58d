/*
 * Enumerations that classify telemetry events by kind and feature events by subkind. Each member's
 * number is set explicitly, so reordering members keeps its value.
 */
namespace Quest.Reactive
{
    public enum EventType
    {
        AppStart = 0,
        Feature = 1,
        Config = 2,
        SystemProfile = 3,
        TargetSystemProfile = 4,
        Performance = 5,
        License = 6,
        Exception = 7,
        AppStop = 8,
        Installer = 9
    }

    public enum FeatureEventType
    {
        Custom = 0,
        Enter = 1,
        Exit = 2,
        Changed = 3,
        ClickStream = 4
    }
}
