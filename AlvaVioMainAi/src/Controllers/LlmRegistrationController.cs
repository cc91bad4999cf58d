/*
 * Declares immutable positional records that carry request and response data between callers, with
 * some members optional and defaulting to null or false so they may be omitted.
 */
namespace AlvaVio.Main.Ai.Controllers;
public sealed record LlmRegistrationRequest(string? ModelName = null, string? Instructions = null, string? ApplicationName = null);
public sealed record SignInRequest(bool Interactive = false);
public sealed record SignInResponse(string Status, string Account, string Error);
public sealed record FoundryModelItem(string DeploymentName, string ModelName, string ModelVersion, string Publisher, string Format, AlvaVio.Ai.ModelProtocol Protocol);
public sealed record FoundryListItem(string Id, string Name);
public sealed record McpRegistrationRequest(string Url);
public sealed record ProcessQuestionRequest(string RequestPayload);
/// <summary>
/// Url, Name and Description must always be passed, while InputSchema and OutputSchema stay null
/// unless supplied.
/// </summary>
public sealed record RegisterToolRequest(string Url, string Name, string Description, string? InputSchema = null, string? OutputSchema = null);
public sealed record RegisterHeaderToolRequest(string Uri);
