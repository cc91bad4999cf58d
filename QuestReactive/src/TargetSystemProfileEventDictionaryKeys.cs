/*
 * Key names for entries in AddValues that describe the target system's type, name and version.
 */
namespace Quest.Reactive
{
    public class TargetSystemProfileEventDictionaryKeys
    {
        public const string TARGET_SYSTEM_TYPE_NAME_KEY = "TargetSystemTypeName";
        public const string TARGET_SYSTEM_NAME_KEY = "TargetSystemName";
        public const string TARGET_SYSTEM_VERSION_KEY = "TargetSystemVersion";
    }
}
