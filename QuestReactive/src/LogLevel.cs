namespace Quest.Reactive
{
    /// <summary>
    /// Logging levels
    /// </summary>
    internal enum LogLevel
    {
        /// <summary>
        /// Debugging
        /// </summary>
        DEBUG = 0,
        /// <summary>
        /// Error
        /// </summary>
        ERROR = 1
    }
}
