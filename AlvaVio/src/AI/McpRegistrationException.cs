using System;
using System.Collections.Generic;

namespace AlvaVio.Ai
{
    /// <summary>
    /// Raised when one or more configured MCP servers fail to initialize during
    /// AI agent initialization. Carries the failure details of every failed
    /// server, including its URL and the error encountered.
    /// </summary>
    public class McpRegistrationException : Exception
    {
        /// <summary>
        /// Details for each MCP server that failed to initialize, including the
        /// URL of the server and the error that occurred.
        /// </summary>
        public List<McpFailureInfo> Failures { get; }

        /// <summary>
        /// Creates a new <see cref="McpRegistrationException"/> describing the
        /// set of MCP servers that failed to initialize.
        /// </summary>
        /// <param name="failures">The failure details, in the order servers were configured.</param>
        /// <param name="innerExceptions">The underlying registration exceptions (same order, same count as <paramref name="failures"/>).</param>
        public McpRegistrationException(List<McpFailureInfo> failures, List<Exception> innerExceptions)
            : base($"{failures.Count} MCP server(s) failed to connect",
                   innerExceptions.Count == 1 ? innerExceptions[0] : new AggregateException(innerExceptions))
        {
            // Stored as passed, so the list order matches the configured server order that the
            // caller supplied, and a later change to the caller's list shows through here. The
            // message count comes from failures while the inner exception comes from
            // innerExceptions, so the two lists are expected to have the same length. With exactly
            // one inner exception it is attached directly rather than wrapped, so callers
            // inspecting InnerException see the real error type. With two or more they get an
            // AggregateException whose InnerExceptions keep the list order. An empty
            // innerExceptions list still produces an AggregateException with no inner errors.
            Failures = failures;
        }
    }
}
