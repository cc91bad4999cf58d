/*
 * Forwards almost every call to one AiAgentManager created in the constructor, adding its own
 * cancellation handling for questions and building tools from URLs. Its only state besides the
 * manager is m_requestCancellation: each ProcessQuestion or ProcessQuestionStream disposes the
 * current source and replaces it, and CancelRequest cancels whichever source is current at that
 * moment. ProcessQuestion blocks on the manager's async call and returns the reply as a serialized
 * string. The streaming variant hands back the manager's async sequence without enumerating it.
 * RegisterTool turns a URL into an AIFunction, optionally wrapped so the model sees
 * caller-supplied schemas.
 */
using System.Text.Json;
using Microsoft.Extensions.AI;
using AlvaVio.AI.Shared.Communication;
using AlvaVio.Ai;
using AlvaVio.Shared.Ai.Telemetry;

namespace AlvaVio.Main.Ai;

class AgentHandler
{
    private AiAgentManager m_agentManager;
    /// <summary>
    /// Starts as a fresh, uncancelled source so CancelRequest has something to act on before any
    /// question is asked; because each question replaces it, a cancel only reaches the most
    /// recently started request.
    /// </summary>
    private CancellationTokenSource m_requestCancellation = new ();

    public AgentHandler()
    {
        m_agentManager = new AiAgentManager();
    }

    public void AddHistoryServiceUrl(string url)
    {
        m_agentManager.AddHistoryServiceUrl(url);
    }

    public bool CancelRequest()
    {
        // Reports false once the current source is already cancelled, so only the first of
        // repeated cancels counts as effective. A cancel issued before any question is lost when
        // the next question replaces the source.
        if (m_requestCancellation.IsCancellationRequested)
            return false;

        m_requestCancellation.Cancel();
        return true;
    }

    public void ConfigureToolDisabledMessage(string message)
    {
        m_agentManager.ConfigureToolDisabledMessage(message);
    }

    public void DeleteSession(string uuid)
    {
        m_agentManager.DeleteSession(uuid);
    }

    public void GetAllUserSessions()
    {
        m_agentManager.GetAllUserSessions();
    }

    public (List<(string Name, string Description)> functions, List<(McpServerInfo Server, List<(string Name, string Description)> Tools)> tools )GetToolsList()
    {
        return m_agentManager.GetToolsList();
    }

    public string ProcessQuestion(string req)
    {
        // Replacing the source means each new question starts uncancelled, whatever CancelRequest
        // did earlier.
        m_requestCancellation.Dispose();
        m_requestCancellation = new CancellationTokenSource();

        var request = new AiRequest()
        {
            Question = req,
        };

        // Blocks the calling thread until the manager finishes; CancelRequest called from another
        // thread signals this token.
        var reply = m_agentManager.ProcessAiRequest(request, m_requestCancellation.Token).GetAwaiter().GetResult();
        return Serializer.Serialize(reply);
    }

    public IAsyncEnumerable<string> ProcessQuestionStream(string req, CancellationToken cancellationToken = default)
    {
        m_requestCancellation.Dispose();
        // The linked source fires when either the caller's token is cancelled or CancelRequest is
        // called, so both routes stop the stream.
        m_requestCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        var request = new AiRequest()
        {
            Question = req,
        };

        // The sequence is returned lazily, so the token is only observed while the caller
        // enumerates it.
        return m_agentManager.ProcessAiRequestStreamAsync(request, m_requestCancellation.Token);
    }

    public void RegisterAiExplain()
    {
        m_agentManager.RegisterAiExplain();
    }

    public void RegisterAiOptimize()
    {
        m_agentManager.RegisterAiOptimize();
    }

    public void RegisterAiValidate()
    {
        m_agentManager.RegisterAiValidate();
    }

    public void RegisterExceptionWriter(string uri)
    {
        m_agentManager.RegisterExceptionWriterUri(uri);
    }

    public void RegisterHeaderTool(string uri)
    {
        m_agentManager.RegisterHeaderToolUri(uri);
    }

    public void RegisterMCP(string url)
    {
        m_agentManager.RegisterMcpUrls(url);
    }


    public void RegisterTelemetry(TelemetryConfig config)
    {
        m_agentManager.ConfigureTelemetry(config);
    }

    public void RegisterTool(string url, string name, string desc, JsonElement? inputSchema = null, JsonElement? outputSchema = null)
    {
        // The generated tool has one string parameter, content. The model's value is passed
        // unchanged, together with url, to ApplicationProvider.CallApiFunc, and that string result
        // becomes the tool result; the trailing null leaves the serializer options at their
        // default.
        AIFunction func = AIFunctionFactory.Create((string content) =>
        {
            return ApplicationProvider.CallApiFunc<string>(url, content);
        }, name, desc, null);

        // Wrapping happens when at least one schema is given. With only outputSchema, the tool
        // keeps the generated single-content input schema, and arguments pass through unchanged,
        // since the wrapper repacks them only when an input schema is set.
        if (inputSchema != null || outputSchema != null)
        {
            func = new SchemaOverrideAIFunction(func, inputSchema, outputSchema);
        }

        m_agentManager.AddTool(func);
    }

    public void RegisterToolInvocationWriter(string uri)
    {
        m_agentManager.RegisterToolInvocationWriterUri(uri);
    }

    public void StartNewConversation(string? historyJson = null)
    {
        m_agentManager.StartNewConversation(historyJson);
    }

    public void UpdateUsageReporting(bool allow)
    {
        m_agentManager.UpdateUsageReporting(allow);
    }

    public void SetConnection(LlmClientConfiguration connection)
    {
        m_agentManager.SetConnection(connection);
    }

    public Task<AiSignInResult> SignInAsync(bool interactive, CancellationToken requestAborted)
    {
        return m_agentManager.SignInAsync(interactive, requestAborted);
    }

    public bool CancelSignIn()
    {
        return m_agentManager.CancelSignIn();
    }

    public int ClassifyAuthStatus(Exception exception)
    {
        return m_agentManager.ClassifyAuthStatus(exception);
    }

    public string? GetErrorMessage(Exception exception)
    {
        return m_agentManager.GetErrorMessage(exception);
    }

    public void SignOut()
    {
        m_agentManager.SignOut();
    }

    public Task<IReadOnlyList<AiFoundryModelInfo>> ListModelsAsync(string? projectId, CancellationToken cancellationToken)
    {
        return m_agentManager.ListModelsAsync(projectId, cancellationToken);
    }

    public Task<IReadOnlyList<AiFoundryListItem>> ListSubscriptionsAsync(CancellationToken cancellationToken)
    {
        return m_agentManager.ListSubscriptionsAsync(cancellationToken);
    }

    public Task<IReadOnlyList<AiFoundryListItem>> ListResourcesAsync(string subscriptionId, CancellationToken cancellationToken)
    {
        return m_agentManager.ListResourcesAsync(subscriptionId, cancellationToken);
    }

    public Task<IReadOnlyList<AiFoundryListItem>> ListProjectsAsync(string resourceId, CancellationToken cancellationToken)
    {
        return m_agentManager.ListProjectsAsync(resourceId, cancellationToken);
    }

    public InitializationResult RegisterModel(string modelName, string instructions, string? applicationName)
    {
        return m_agentManager.RegisterModel(modelName, instructions, applicationName);
    }
}
