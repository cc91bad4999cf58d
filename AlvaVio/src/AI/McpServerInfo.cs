using System;
using System.Collections.Generic;

namespace AlvaVio.Ai
{
    /// <summary>
    /// Connection details for a single MCP server.
    /// </summary>
    public class McpServerInfo
    {
        /// <summary>
        /// Unique, user-defined name for this MCP server. Required.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// URL of the MCP server endpoint. Required.
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Version of the MCP server (reported during the protocol initialization
        /// handshake). May be null if the server did not report a version.
        /// </summary>
        public string? Version { get; set; }

        /// <summary>
        /// Names of the tools discovered on this MCP server during initialization.
        /// Empty if the server exposed no tools.
        /// </summary>
        public List<string> Tools { get; set; } = new List<string>();
    }
}
