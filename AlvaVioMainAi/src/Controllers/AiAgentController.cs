/*
 * Declares immutable records returned when initializing the AI agent and listing its tools,
 * including per-MCP-server tool sets, per-URL MCP failures and an optional saved connection.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Options;
using AlvaVio.Ai;

namespace AlvaVio.Main.Ai.Controllers;

public sealed record InitializeResponse(
    string Message,
    string[] Tools,
    InitializeMcpServerInfo[] McpServers,
    SavedConnection? Connection = null);

/// <summary>
/// Stores provider, auth mode, endpoint, model and certificate identity, but no secret value.
/// </summary>
public sealed record SavedConnection(
    AiChatProviderType ProviderType,
    AiChatAuthMode AuthMode,
    string Endpoint,
    string ModelName,
    string TenantId,
    string ClientId,
    string CertificateThumbprint);

public sealed record InitializeMcpFailure(string Url, string Error);

public sealed record InitializeErrorResponse(string Error, InitializeMcpFailure[]? McpFailures = null);

public sealed record ToolInfoItem(string Name, string Description);
public sealed record McpServerToolsInfo(string Name, string Version, ToolInfoItem[] Tools);
public sealed record ListToolsResponse(ToolInfoItem[] Tools, McpServerToolsInfo[] McpServers);
