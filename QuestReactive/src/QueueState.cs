namespace Quest.Reactive
{
    /// <summary>
    /// Queue states
    /// </summary>
    public enum QueueState
    {
        /// <summary>
        /// Queue is online
        /// </summary>
        Online = 0,
        /// <summary>
        /// Queue is offline
        /// </summary>
        Offline = 1
    }
}
