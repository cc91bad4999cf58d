namespace Quest.Reactive
{
    public class Configuration
    {
        public bool GenUserHashWithMachineId { get; set; } = false;
    }

    public static class ConfigurationExtensions
    {
        /// <summary>
        /// A null configuration counts as false, so callers may pass null.
        /// </summary>
        public static bool IsGenUserHashWithMachineId(this Configuration aConfiguration)
        {
            return aConfiguration != null && aConfiguration.GenUserHashWithMachineId;
        }
    }
}
