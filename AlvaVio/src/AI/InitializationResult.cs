using Microsoft.Agents.AI;
using System.Collections.Generic;

namespace AlvaVio.Ai
{
    /// <summary>
    /// The result of initializing the AI agent against a connection profile.
    /// </summary>
    public class InitializationResult
    {
        /// <summary>
        /// The initialized connection configuration that was used to create the agent.
        /// </summary>
        public LlmClientConfiguration Connection { get; set; }

        /// <summary>
        /// Details for each MCP server that was connected to, including the URL
        /// of every server and the tools discovered on it. Empty when no MCP
        /// servers are configured.
        /// </summary>
        public List<McpServerInfo> McpServers { get; set; } = new List<McpServerInfo>();

        /// <summary>
        /// Names of every tool discovered across all connected MCP servers. Empty
        /// when no MCP servers are configured or none of them exposed tools.
        /// </summary>
        public List<string> Tools { get; set; } = new List<string>();
    }
}
