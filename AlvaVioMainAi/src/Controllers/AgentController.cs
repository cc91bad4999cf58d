/*
 * Exposes the AI agent over HTTP: each action checks its input, calls one shared AgentHandler and
 * wraps the outcome in small response records. Synchronous actions run through ValidateAndExecute
 * and Execute, and the Foundry list actions run through ExecuteListAsync. Every exception caught
 * outside the streaming endpoint is passed to MapException, which turns it into a 400, 404 or 409,
 * or into a status chosen by the handler. All requests share the lazily created static handler, so
 * any state it keeps is shared by every call. The process-stream action writes server-sent events
 * straight to the response body instead of returning a result object.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using AlvaVio.Ai;
using AlvaVio.Shared.Ai.Telemetry;

namespace AlvaVio.Main.Ai.Controllers;

[ApiController]
[Route("api/[controller]")]
public class AgentController : ControllerBase
{
    /// <summary>
    /// Guards only the first creation of the shared handler; once s_handler is set, no caller takes
    /// this lock again.
    /// </summary>
    private static readonly object s_lock = new();

    // Single handler instance for the entire application.
    static AgentHandler? s_handler;

    /// <summary>
    /// Uses double-checked locking. The outer test skips the lock once the handler exists, and the
    /// inner test stops two threads that both saw null from each building a handler.
    /// </summary>
    private static AgentHandler GetHandler()
    {
        if (s_handler is null)
        {
            lock (s_lock)
            {
                if (s_handler is null)
                {
                    s_handler = new AgentHandler();
                }
            }
        }
        return s_handler;
    }

    // Maps a handler exception to the appropriate HTTP status code and response.
    // Shared by every action so endpoint-specific failures surface their actual cause;
    // without this they all collapse into the same generic 500 that the shell cannot
    // distinguish from the VM or the network being unavailable.
    private IActionResult MapException(Exception ex, string errorContext)
    {
        // The typed cases below report the raw exception message, while the default case replaces
        // it with the handler's own error text.
        string message = $"Failed to {errorContext}: {ex.Message}";

        switch (ex)
        {
            // This case is tested first so its per-URL failure list is kept, with each failed MCP
            // URL reported beside its error in a 500 body.
            case McpRegistrationException mcpEx:
            {
                InitializeMcpFailure[] failures = mcpEx.Failures
                    .Select(f => new InitializeMcpFailure(f.Url, f.Error))
                    .ToArray();
                return StatusCode(500, new InitializeErrorResponse(message, failures));
            }
            // The user supplied bad input or the LLM deployment does not
            // support the operation.
            case AiConnectionMissingException:
            // This case also matches derived types such as ArgumentNullException and
            // ArgumentOutOfRangeException.
            case ArgumentException:
            case NotSupportedException:
                return BadRequest(new ErrorResponse(message));
            // A referenced entity does not exist.
            case KeyNotFoundException:
                return NotFound(new ErrorResponse(message));
            // A handler state conflict, such as a sign-in already in progress.
            case InvalidOperationException when ex.Message.Contains("already in progress", StringComparison.Ordinal):
                // The text match is ordinal and case-sensitive, so any other
                // InvalidOperationException falls through to the default case.
                return Conflict(new ErrorResponse(message));
            default:
            {
                AgentHandler handler = GetHandler();
                // A classification of 0 means the handler found no specific status and the
                // response is a 500, while a non-zero value such as 401 is sent unchanged.
                int status = handler.ClassifyAuthStatus(ex);
                return StatusCode(
                    status == 0 ? 500 : status,
                    new ErrorResponse($"Failed to {errorContext}: {handler.GetErrorMessage(ex)}"));
            }
        }
    }

    [HttpGet("health")]
    public IActionResult Health()
    {
        // Touches no handler, so it answers even before any connection or registration exists.
        return Ok(new { status = "healthy" });
    }

    /// <summary>
    /// The three built-in tool registrations take no body, and any handler exception gets whatever
    /// status MapException picks.
    /// </summary>
    [HttpPost("register-ai-explain")]
    public IActionResult RegisterAiExplain() =>
        Execute(() =>
        {
            GetHandler().RegisterAiExplain();
            return Ok(new SuccessResponse("AI explain tool registered successfully."));
        }, "register AI explain");

    [HttpPost("register-ai-optimize")]
    public IActionResult RegisterAiOptimize() =>
        Execute(() =>
        {
            GetHandler().RegisterAiOptimize();
            return Ok(new SuccessResponse("AI optimize tool registered successfully."));
        }, "register AI optimize");

    [HttpPost("register-ai-validate")]
    public IActionResult RegisterAiValidate() =>
        Execute(() =>
        {
            GetHandler().RegisterAiValidate();
            return Ok(new SuccessResponse("AI validate tool registered successfully."));
        }, "register AI validate");

    [HttpPost("process")]
    public IActionResult ProcessQuestion([FromBody] ProcessQuestionRequest request) =>
        ValidateAndExecute(request?.RequestPayload, "Request payload is required.", () =>
        {
            // The null-forgiving operator relies on ValidateAndExecute having already rejected a
            // null request or a blank payload before this lambda runs.
            string response = GetHandler().ProcessQuestion(request!.RequestPayload);
            return Ok(new ProcessQuestionResponse(response));
        }, $"process question {request.RequestPayload}");

    [HttpPost("process-stream")]
    public async Task<IActionResult> ProcessQuestionStream([FromBody] ProcessQuestionRequest request, CancellationToken cancellationToken)
    {
        // Checked before the try block, so a missing payload still gets an ordinary JSON 400
        // before any event-stream header is set.
        if (string.IsNullOrWhiteSpace(request?.RequestPayload))
        {
            return BadRequest(new ErrorResponse("Request payload is required."));
        }

        try
        {
            // Set SSE headers
            Response.Headers.Append("Content-Type", "text/event-stream");
            Response.Headers.Append("Cache-Control", "no-cache");
            Response.Headers.Append("Connection", "keep-alive");

            // Stream the response
            await foreach (string chunk in GetHandler().ProcessQuestionStream(request.RequestPayload, cancellationToken))
            {
                // Empty chunks are skipped so the client never receives an event with an empty
                // data line.
                if (!string.IsNullOrEmpty(chunk))
                {
                    // Each chunk is framed as one server-sent event, so a chunk "Hi" goes out as
                    // "data: Hi" followed by a blank line.
                    await Response.WriteAsync($"data: {chunk}\n\n", cancellationToken);
                    // Flushing after every event pushes text to the client as it is produced
                    // instead of when a buffer fills.
                    await Response.Body.FlushAsync(cancellationToken);
                }
            }

            // The body has already been written, so the empty result adds nothing to it.
            return new EmptyResult();
        }
        catch (Exception) when (Response.HasStarted)
        {
            // Cannot change status code, just end the stream
            return new EmptyResult();
        }
        catch (Exception ex)
        {
            // Reached only when the failure happens before the first write, for example when the
            // handler throws before yielding, because a JSON 500 can still replace the unsent
            // response then.
            return StatusCode(500, new ErrorResponse($"Failed to process question stream: {ex.Message}"));
        }
    }

    [HttpPost("connection")]
    public IActionResult SetConnection([FromBody] LlmClientConfiguration request)
    {
        // A missing or unparsable body binds to null and is rejected here, before the handler is
        // touched.
        if (request is null)
        {
            return BadRequest(new ErrorResponse("Connection payload is required."));
        }

        return Execute(() =>
        {
            GetHandler().SetConnection(request);
            return Ok(new SuccessResponse("Connection configured."));
        }, "configure connection");
    }

    [HttpPost("auth/sign-in")]
    public async Task<IActionResult> SignIn([FromBody] SignInRequest request)
    {
        try
        {
            // A null body or a missing Interactive flag means a non-interactive sign-in, and
            // RequestAborted stops the attempt if the client disconnects.
            AiSignInResult result = await GetHandler()
                .SignInAsync(request?.Interactive ?? false, HttpContext.RequestAborted);
            // The status enum name is sent with its first letter lowered by ToCamelCase.
            return Ok(new SignInResponse(ToCamelCase(result.Status.ToString()), result.Account, result.Error));
        }
        catch (Exception ex)
        {
            return MapException(ex, "sign in");
        }
    }

    [HttpPost("auth/cancel")]
    public IActionResult CancelSignIn() =>
        Execute(() =>
        {
            bool cancelled = GetHandler().CancelSignIn();
            // Both outcomes return 200, and the boolean changes only the message text.
            return Ok(new SuccessResponse(cancelled ? "Sign-in cancelled." : "No sign-in in progress."));
        }, "cancel sign-in");

    [HttpPost("auth/sign-out")]
    public IActionResult SignOut() =>
        Execute(() =>
        {
            GetHandler().SignOut();
            return Ok(new SuccessResponse("Signed out."));
        }, "sign out");

    // Foundry auto-discovery endpoints. These drive the shell's Azure connection flow,
    // so a failure is mapped to the concrete status code the shell interprets rather
    // than a generic 500: 401 (sign in again), 403 (wrong tenant), 404 (no subscription).
    [HttpGet("foundry/subscriptions")]
    public Task<IActionResult> GetFoundrySubscriptions() =>
        ExecuteListAsync(handler => handler.ListSubscriptionsAsync(HttpContext.RequestAborted), "list subscriptions");

    [HttpGet("foundry/resources")]
    public Task<IActionResult> GetFoundryResources([FromQuery] string? subscriptionId)
    {
        if (string.IsNullOrWhiteSpace(subscriptionId))
        {
            // The method is not async, so the 400 is wrapped in an already completed task.
            return Task.FromResult<IActionResult>(BadRequest(new ErrorResponse("subscriptionId is required.")));
        }

        return ExecuteListAsync(h => h.ListResourcesAsync(subscriptionId, HttpContext.RequestAborted), "list Foundry resources");
    }

    [HttpGet("foundry/projects")]
    public Task<IActionResult> GetFoundryProjects([FromQuery] string? resourceId)
    {
        if (string.IsNullOrWhiteSpace(resourceId))
        {
            return Task.FromResult<IActionResult>(BadRequest(new ErrorResponse("resourceId is required.")));
        }

        return ExecuteListAsync(h => h.ListProjectsAsync(resourceId, HttpContext.RequestAborted), "list Foundry projects");
    }

    [HttpGet("models")]
    public async Task<IActionResult> GetModels([FromQuery] string projectId)
    {
        try
        {
            IReadOnlyList<AiFoundryModelInfo> models = await GetHandler()
                .ListModelsAsync(projectId, HttpContext.RequestAborted);
            // Embedding models cannot serve chat; attempting to do so fails downstream.
            FoundryModelItem[] items = models
                .Where(m => m.Protocol != ModelProtocol.Unsupported)
                .Select(m => new FoundryModelItem(m.DeploymentName, m.ModelName, m.ModelVersion, m.Publisher, m.Format, m.Protocol))
                .ToArray();
            // Only models whose protocol is not Unsupported are returned, and each one is reduced
            // to its deployment, name, version, publisher, format and protocol.
            return Ok(items);
        }
        catch (Exception ex)
        {
            return MapException(ex, "list models");
        }
    }

    [HttpPost("register-mcp")]
    public IActionResult RegisterMCP([FromBody] McpRegistrationRequest request) =>
        ValidateAndExecute(request?.Url, "MCP URL is required.", () =>
        {
            GetHandler().RegisterMCP(request!.Url);
            return Ok(new SuccessResponse("MCP registered successfully."));
        }, "register MCP");

    [HttpPost("register-tool")]
    public IActionResult RegisterTool([FromBody] RegisterToolRequest request) =>
        ValidateAndExecute(request?.Url, "Tool URL is required.", () =>
        {
            // The checks run in a fixed order, first Url in the wrapper, then Name, Description
            // and each schema, and the first failure decides the 400 message.
            if (string.IsNullOrWhiteSpace(request!.Name))
            {
                return BadRequest(new ErrorResponse("Tool name is required."));
            }
            if (string.IsNullOrWhiteSpace(request.Description))
            {
                return BadRequest(new ErrorResponse("Tool description is required."));
            }
            // A null schema means none was supplied, and blank schema strings are treated the same
            // as absent ones.
            JsonElement? inputSchema = default;
            JsonElement? outputSchema = default;
            if (!string.IsNullOrWhiteSpace(request.InputSchema))
            {
                try 
                { 
                    using var document = JsonDocument.Parse(request.InputSchema);
                    // Clone is needed because the document is disposed when the using block ends,
                    // while the cloned element stays valid after that.
                    inputSchema = document.RootElement.Clone();
                } 
                catch (JsonException) 
                { 
                    // Malformed schema JSON gets this specific 400 here instead of reaching
                    // MapException.
                    return BadRequest(new ErrorResponse("InputSchema is not valid JSON.")); 
                }
            }
            if (!string.IsNullOrWhiteSpace(request.OutputSchema))
            {
                try 
                { 
                    using var document = JsonDocument.Parse(request.OutputSchema);
                    outputSchema = document.RootElement.Clone();
                } 
                catch (JsonException) 
                { 
                    return BadRequest(new ErrorResponse("OutputSchema is not valid JSON.")); 
                }
            }

            GetHandler().RegisterTool(request.Url, request.Name, request.Description, inputSchema, outputSchema);
            return Ok(new SuccessResponse("Tool registered successfully."));
        }, "register tool");

    [HttpPost("register-header-tool")]
    public IActionResult RegisterHeaderTool([FromBody] RegisterHeaderToolRequest request) =>
        ValidateAndExecute(request?.Uri, "Header tool URI is required.", () =>
        {
            GetHandler().RegisterHeaderTool(request!.Uri);
            return Ok(new SuccessResponse("Header tool registered successfully."));
        }, "register header tool");

    [HttpPost("register-exception-writer")]
    public IActionResult RegisterExceptionWriter([FromBody] RegisterExceptionWriterRequest request) =>
        ValidateAndExecute(request?.Uri, "Exception writer URI is required.", () =>
        {
            GetHandler().RegisterExceptionWriter(request!.Uri);
            return Ok(new SuccessResponse("Exception writer registered successfully."));
        }, "register exception writer");

    [HttpPost("register-llm")]
    public IActionResult RegisterLLM([FromBody] LlmRegistrationRequest request) =>
        ValidateAndExecute(request?.ModelName, "ModelName is required.", () =>
        {
            // Only ModelName is required. Instructions and ApplicationName go to the handler as
            // given, and ToInitializeResponse reshapes the result it returns.
            return ToInitializeResponse(GetHandler().RegisterModel(request!.ModelName, request.Instructions, request.ApplicationName));
        }, "register LLM");

    [HttpPost("register-telemetry")]
    public IActionResult RegisterTelemetry([FromBody] RegisterTelemetryRequest request) =>
        Execute(() =>
        {
            // The AI process receives telemetry configuration from the shell over HTTP, so the
            // product identity must be validated here rather than trusted as typed.
            if (!Guid.TryParse(request.ProductToken, out Guid productToken))
            {
                // Guid.TryParse also returns false for a null or empty string, so a missing token
                // gets this 400 too.
                return BadRequest(new ErrorResponse("ProductToken is not a valid GUID."));
            }
            if (!Guid.TryParse(request.SubProduct, out Guid subProduct))
            {
                return BadRequest(new ErrorResponse("SubProduct is not a valid GUID."));
            }

            TelemetryConfig config = new TelemetryConfig
            {
                ProductToken = productToken,
                SubProduct = subProduct,
                ProductVersion = request.ProductVersion,
                Tier = request.Tier,
                AllowUsageReporting = request.AllowUsageReporting
            };
            GetHandler().RegisterTelemetry(config);
            return Ok(new SuccessResponse("Telemetry registered successfully."));
        }, "register telemetry");

    [HttpPost("register-tool-invocation-writer")]
    public IActionResult RegisterToolInvocationWriter([FromBody] RegisterToolInvocationWriterRequest request) =>
        ValidateAndExecute(request?.Uri, "Tool invocation writer URI is required.", () =>
        {
            GetHandler().RegisterToolInvocationWriter(request!.Uri);
            return Ok(new SuccessResponse("Tool invocation writer registered successfully."));
        }, "register tool invocation writer");

    [HttpPost("cancel")]
    public IActionResult CancelRequest() =>
        Execute(() =>
        {
            // As with sign-in cancellation, this returns 200 whether or not anything was running.
            bool cancelled = GetHandler().CancelRequest();
            string message = cancelled ? "Request cancelled." : "No active request to cancel.";
            return Ok(new SuccessResponse(message));
        }, "cancel request");

    [HttpPost("history/add-service-url")]
    public IActionResult AddHistoryServiceUrl([FromBody] AddHistoryServiceUrlRequest request) =>
        Execute(() =>
        {
            // A null body or Url is passed through unchanged, and the handler decides what to do
            // with it.
            GetHandler().AddHistoryServiceUrl(request?.Url);
            return Ok(new SuccessResponse("History service URL added."));
        }, "add history service url");

    [HttpGet("history/sessions")]
    public IActionResult GetAllUserSessions() =>
        Execute(() =>
        {
            GetHandler().GetAllUserSessions();
            return Ok(new SuccessResponse("Sessions retrieved."));
        }, "get all sessions");

    [HttpDelete("history/sessions/{uuid}")]
    public IActionResult DeleteSession(string uuid) =>
        Execute(() =>
        {
            // The uuid comes from the route and reaches the handler without any format check.
            GetHandler().DeleteSession(uuid);
            return Ok(new SuccessResponse("Session deleted."));
        }, "delete session");

    [HttpPost("history/start-conversation")]
    public IActionResult StartNewConversation([FromBody] StartNewConversationRequest? request) =>
        Execute(() =>
        {
            // The body is optional here, so a missing body passes a null HistoryJson to the
            // handler.
            GetHandler().StartNewConversation(request?.HistoryJson);
            return Ok(new SuccessResponse("Conversation started."));
        }, "start new conversation");

    [HttpGet("tools")]
    public IActionResult ListTools() =>
        Execute(() =>
        {
            // The handler returns a flat list of tools plus a per-server grouping, and both are
            // reduced to name and description pairs.
            var (all, perServer) = GetHandler().GetToolsList();
            ToolInfoItem[] tools = all.Select(t => new ToolInfoItem(t.Name, t.Description)).ToArray();
            McpServerToolsInfo[] servers = perServer
                .Select(s => new McpServerToolsInfo(
                    s.Server.Name,
                    s.Server.Version,
                    s.Tools.Select(t => new ToolInfoItem(t.Name, t.Description)).ToArray()))
                .ToArray();
            return Ok(new ListToolsResponse(tools, servers));
        }, "list tools");

    [HttpPost("update-usage-reporting")]
    public IActionResult UpdateUsageReporting([FromBody] UpdateUsageReportingRequest request) =>
        Execute(() =>
        {
            GetHandler().UpdateUsageReporting(request.AllowUsageReporting);
            return Ok(new SuccessResponse($"Usage reporting set to: {request.AllowUsageReporting}."));
        }, "update usage reporting");

    [HttpPost("configure-tool-disabled-message")]
    public IActionResult ConfigureToolDisabledMessage([FromBody] ConfigureToolDisabledMessageRequest request) =>
        ValidateAndExecute(request?.Message, "Message is required.", () =>
        {
            GetHandler().ConfigureToolDisabledMessage(request!.Message);
            return Ok(new SuccessResponse("Tool disabled message configured successfully."));
        }, "configure tool disabled message");

    /// <summary>
    /// Catches every exception the action throws, while results the action returns itself,
    /// including its own BadRequest responses, pass through unchanged.
    /// </summary>
    private IActionResult Execute(Func<IActionResult> action, string errorContext)
    {
        try
        {
            return action();
        }
        catch (Exception ex)
        {
            return MapException(ex, errorContext);
        }
    }

    // Builds the InitializeResponse returned by the RegisterLLM endpoint. The shell reads
    // `tools`, `mcpServers` and `connection` from this exact shape to finish an initialization,
    // and a renamed field silently deserializes to null on that side. Connection is reported
    // only for the fields the user typed, so the shell can restore the form to precisely what
    // was saved; Azure callers receive null.
    private IActionResult ToInitializeResponse(InitializationResult result)
    {
        // The result's collections are copied into arrays before they are serialized.
        string[] tools = result.Tools.ToArray();
        InitializeMcpServerInfo[] mcpServers = result.McpServers
            .Select(s => new InitializeMcpServerInfo(s.Name, s.Version, s.Url, s.Tools.ToArray()))
            .ToArray();

        LlmClientConfiguration? connectionInfo = result.Connection;
        // A connection is reported only when the result has one and its provider type is
        // AzureAiFoundry. Any other provider, or a missing connection, gives null.
        SavedConnection? connection = connectionInfo is not null && connectionInfo.ProviderType == AiChatProviderType.AzureAiFoundry
            ? new SavedConnection(
                connectionInfo.ProviderType,
                connectionInfo.AuthMode,
                connectionInfo.Endpoint,
                connectionInfo.ModelName,
                connectionInfo.TenantId,
                connectionInfo.ClientId,
                connectionInfo.CertificateThumbprint)
            : null;

        return Ok(new InitializeResponse("AI initialized successfully.", tools, mcpServers, connection));
    }

    /// <summary>
    /// A whitespace-only value counts as missing, and in that case the action never runs and no
    /// handler is created.
    /// </summary>
    private IActionResult ValidateAndExecute(string? value, string validationMessage, Func<IActionResult> action, string errorContext)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return BadRequest(new ErrorResponse(validationMessage));
        }

        return Execute(action, errorContext);
    }

    private static string ToCamelCase(string value)
    {
        // Null or empty input is returned unchanged, which avoids indexing an empty string.
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }
        char first = char.ToLowerInvariant(value[0]);
        // Only the first character changes, so "AbcDef" becomes "abcDef" and the rest keeps its
        // casing.
        return first + value.Substring(1);
    }

    // Runs an async Foundry discovery call and maps each item to the response DTO.
    private async Task<IActionResult> ExecuteListAsync(
        Func<AgentHandler, Task<IReadOnlyList<AiFoundryListItem>>> list,
        string errorContext)
    {
        try
        {
            // The handler is resolved inside the try block, so an exception while creating it is
            // mapped the same way as a failure in the list call.
            IReadOnlyList<AiFoundryListItem> items = await list(GetHandler());
            return Ok(items.Select(i => new FoundryListItem(i.Id, i.Name)).ToArray());
        }
        catch (Exception ex)
        {
            return MapException(ex, errorContext);
        }
    }
}
