#pragma warning disable CA1812

namespace AlvaVio.Main.Ai.Controllers;

public sealed record RegisterExceptionWriterRequest(string Uri);

public sealed record RegisterToolInvocationWriterRequest(string Uri);

public sealed record SuccessResponse(string Message);

public sealed record ErrorResponse(string Error);

public sealed record ProcessQuestionResponse(string Result);

/// <summary>
/// HistoryJson is optional and stays null when the caller omits it.
/// </summary>
public sealed record StartNewConversationRequest(string? HistoryJson = null);

public sealed record AddHistoryServiceUrlRequest(string Url);

public sealed record UpdateUsageReportingRequest(bool AllowUsageReporting);

public sealed record ConfigureToolDisabledMessageRequest(string Message);

public sealed record RegisterTelemetryRequest(
    string ProductToken,
    string SubProduct,
    string ProductVersion,
    string Tier,
    bool AllowUsageReporting);

/// <summary>
/// Tools is an array, so record equality compares it by reference.
/// </summary>
public sealed record InitializeMcpServerInfo(
    string Name,
    string Version,
    string Url,
    string[] Tools);
