/*
 * Key names for common entries in an event's AddValues dictionary.
 */
namespace Quest.Reactive
{
    public class EventDictionaryKeys
    {
        public const string CLIENT_VERSION_KEY = "ClientVersion";
        public const string TIER_KEY = "Tier";
    }
}
