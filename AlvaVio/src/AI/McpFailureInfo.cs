using System.Linq;

namespace AlvaVio.Ai
{
    /// <summary>
    /// Details for a single MCP server that failed to initialize. The server's URL
    /// and the error encountered while trying to connect to it.
    /// </summary>
    public class McpFailureInfo
    {
        /// <summary>
        /// The URL of the MCP server that failed to connect.
        /// </summary>
        public string? Url { get; set; }

        /// <summary>
        /// A description of the error that prevented the server from initializing.
        /// </summary>
        public string? Error { get; set; }
    }
}
