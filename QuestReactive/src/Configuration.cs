namespace Quest.Reactive
{
    public class Configuration
    {
        public bool GenUserHashWithMachineId { get; set; } = false;

        /// <summary>
        /// Address of the events server that the transmit queue sends its batches to.
        /// </summary>
        public string EventsUrl { get; set; } = "https://events-api.example/events";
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
