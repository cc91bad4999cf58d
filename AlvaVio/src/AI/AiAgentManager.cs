/*
 * Runs a chat agent over one configurable LLM connection. Callers set a connection, sign in when
 * it uses a token credential, and may pick a Foundry project. RegisterModel then builds the agent
 * from the local tools plus the tools fetched from every registered MCP URL. Questions run against
 * the current agent and conversation session, either as one AiResponse or as a stream of text
 * lines that can end with a JSON error object. A new connection with different auth settings, a
 * sign-out or a project switch clears the agent, so RegisterModel must run again before questions
 * succeed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Agents.AI;
using Microsoft.Extensions.AI;
using ModelContextProtocol.Client;
using AlvaVio.AI.Shared.Communication;
using AlvaVio.Shared.Ai;
using AlvaVio.Shared.Ai.Services;
using AlvaVio.Shared.Ai.Telemetry;

namespace AlvaVio.Ai;

/// <summary>
/// Keeps one connection, one agent and one conversation session at a time. m_tools is both the tool
/// list handed to the agent and the lock object that guards m_signInCancellation.
/// </summary>
public class AiAgentManager
{
	#region "Public"

	public void AddHistoryServiceUrl(string url)
	{
		// Overwrites any earlier value, so only one history service URL is kept.
		m_historyServiceUrl = url;
	}

	public void AddTool(AIFunction tool)
	{
		// Duplicates are not checked, so adding the same function twice lists it twice in
		// GetInitializationResult.
		ReactiveTool.AddToolRegistration(tool.Name);
		m_tools.Add(tool);
	}

	public void SetConnection(LlmClientConfiguration connectionConfiguration)
	{
		// Validation runs first, so an invalid configuration throws before the current connection
		// or agent is touched.
		AiConnectionValidator.ValidateConnection(connectionConfiguration);
		// When HasSameAuthSettings matches, the new configuration is not stored, and the existing
		// connection, its sign-in and the built agent all stay in place.
		if (m_connection != null && m_connection.HasSameAuthSettings(connectionConfiguration))
		{
			return;
		}

		// Cancels any pending sign-in on the old connection before it is replaced; clearing
		// m_agent forces RegisterModel to run again.
		CancelSignIn();
		m_connection = new AiConnection(connectionConfiguration);
		m_agent = null;
	}

	public async Task<AiSignInResult> SignInAsync(bool interactive, CancellationToken requestAborted = default)
	{
		// The connection is captured locally, so a concurrent SetConnection cannot change which
		// connection this call signs in to.
		var connection = m_connection ?? throw new AiConnectionMissingException();
		CancellationTokenSource cancellation;
		// The check and the assignment happen under one lock, so two overlapping sign-ins cannot
		// both start; the second one throws.
		lock (m_tools)
		{
			if (m_signInCancellation != null)
			{
				throw new InvalidOperationException("A sign-in is already in progress. Cancel it first with auth/cancel.");
			}
			// Linked to requestAborted, so either a caller abort or CancelSignIn cancels the
			// sign-in.
			cancellation = m_signInCancellation = CancellationTokenSource.CreateLinkedTokenSource(requestAborted);
		}

		try
		{
			return await connection.SignInAsync(interactive, cancellation.Token);
		}
		finally
		{
			// The field is cleared under the lock before disposal; since CancelSignIn only calls
			// Cancel while holding the lock and seeing a non-null field, it never cancels a
			// disposed source.
			lock (m_tools)
			{
				m_signInCancellation = null;
			}
			cancellation.Dispose();
		}
	}

	/// <summary>
	///     Cancels an in-flight interactive sign-in. Returns false when there is nothing in progress to cancel.
	/// </summary>
	public bool CancelSignIn()
	{
		lock (m_tools)
		{
			if (m_signInCancellation == null)
			{
				return false;
			}
			// Still returns true if the source was already cancelled but SignInAsync has not
			// finished yet.
			m_signInCancellation.Cancel();
			return true;
		}
	}

	public void SignOut()
	{
		CancelSignIn();
		// Without a connection, only the persisted sign-in is deleted; in both cases the agent is
		// cleared, so later questions report that auth is required.
		if (m_connection != null)
		{
			m_connection.SignOut();
		}
		else
		{
			AiConnection.DeletePersistedSignIn();
		}
		m_agent = null;
	}

	public Task<IReadOnlyList<AiFoundryListItem>> ListSubscriptionsAsync(CancellationToken cancellationToken)
	{
		// GetSignedInConnection may block on a silent sign-in before the listing starts.
		return GetSignedInConnection().ListSubscriptionsAsync(cancellationToken);
	}

	public Task<IReadOnlyList<AiFoundryListItem>> ListResourcesAsync(string subscriptionId, CancellationToken cancellationToken)
	{
		return GetSignedInConnection().ListResourcesAsync(subscriptionId, cancellationToken);
	}

	public Task<IReadOnlyList<AiFoundryListItem>> ListProjectsAsync(string resourceId, CancellationToken cancellationToken)
	{
		return GetSignedInConnection().ListProjectsAsync(resourceId, cancellationToken);
	}

	public async Task<IReadOnlyList<AiFoundryModelInfo>> ListModelsAsync(string projectId,
		CancellationToken cancellationToken)
	{
		var connection = GetSignedInConnection();
		// A blank projectId skips project selection and lists the models of the current project;
		// the agent is cleared only when SelectProjectAsync reports a change.
		var projectChanged = !string.IsNullOrWhiteSpace(projectId) &&
		                     await connection.SelectProjectAsync(projectId, cancellationToken);
		if (projectChanged)
		{
			m_agent = null;
		}

		return await connection.ListModelsAsync(cancellationToken);
	}

	/// <summary>
	/// Throws AiConnectionMissingException with no connection, then applies EnsureSignedIn, which
	/// may raise the auth or forbidden exceptions.
	/// </summary>
	private AiConnection GetSignedInConnection()
	{
		var connection = m_connection;
		if (connection == null)
		{
			throw new AiConnectionMissingException();
		}
		EnsureSignedIn(connection);
		return connection;
	}

	public InitializationResult RegisterModel(string modelName, string instructions, string applicationName)
	{
		var connection = m_connection ?? throw new AiConnectionMissingException();
		EnsureSignedIn(connection);
		// Only Foundry connections probe the deployment's protocol before the model is accepted.
		if (connection.IsFoundry)
		{
			EnsureModelUsable(connection, modelName);
		}

		// The serialize/deserialize round trip yields a separate object, so setting the model,
		// instructions and application name leaves connection.Configuration unchanged.
		var modelConfiguration =
			Serializer.Deserialize<LlmClientConfiguration>(Serializer.Serialize(connection.Configuration));
		modelConfiguration.ModelName = modelName;
		modelConfiguration.Instructions = instructions;
		modelConfiguration.ApplicationName = applicationName;
		// Must be stored before RebuildAgent, which reads it for the chat client, instructions and
		// application name.
		m_clientConfiguration = modelConfiguration;
		try
		{
			RebuildAgent();
		}
		catch (Exception e)
		{
			// The failure goes through the header provider and is then rethrown unchanged,
			// including McpRegistrationException.
			LogException(e);
			throw;
		}

		// Built after the rebuild, so the lists include the MCP tools just fetched; Connection
		// carries the model-specific copy.
		var result = GetInitializationResult();
		result.Connection = modelConfiguration;
		return result;
	}


	public void ConfigureTelemetry(TelemetryConfig? config)
	{
		ReactiveTool.Configure(config);
	}

	public void ConfigureToolDisabledMessage(string message)
	{
		AiResponse.ConfigureToolDisabledMessage(message);
	}

	public void DeleteSession(string uuid)
	{
		var ignored = m_headerProvider.GetHeader(m_historyServiceUrl);
	}

	public void GetAllUserSessions()
	{
		var ignored = m_headerProvider.GetHeader(m_historyServiceUrl);
	}

	/// <summary>
	///     Returns the registered tools and MCP servers.
	/// </summary>
	public InitializationResult GetInitializationResult()
	{
		var result = new InitializationResult();

		// Tools — exclude MCP tools, which are returned separately
		var mcpToolNames = GetMcpToolNames();
		foreach (AITool tool in m_tools)
		{
			if (tool is AIFunction fn && !mcpToolNames.Contains(fn.Name))
			{
				result.Tools.Add(fn.Name);
			}
		}

		// The result is a new list, so adding or removing entries leaves m_mcpServerInfos
		// untouched.
		result.Tools.Sort(StringComparer.OrdinalIgnoreCase);

		// MCP servers
		result.McpServers = new List<McpServerInfo>(m_mcpServerInfos);

		return result;
	}

	/// <summary>
	///     Returns non-MCP tools and MCP server groups each with their own tools,
	///     all sorted alphabetically by name.
	/// </summary>
	public (List<(string Name, string Description)> Tools, List<(McpServerInfo Server, List<(string Name, string Description)> Tools)> McpServers) GetToolsList()
	{
		var mcpToolNames = GetMcpToolNames();

		// Non-MCP tools
		var nonMcpTools = new List<(string Name, string Description)>();
		foreach (AITool tool in m_tools)
		{
			if (tool is AIFunction fn && !mcpToolNames.Contains(fn.Name))
			{
				// A null description becomes an empty string so every tuple has text.
				nonMcpTools.Add((fn.Name, fn.Description ?? ""));
			}
		}

		nonMcpTools.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

		// MCP servers with their own tools sorted
		var mcpServers = new List<(McpServerInfo Server, List<(string Name, string Description)> Tools)>();
		foreach (McpServerInfo server in m_mcpServerInfos)
		{
			var serverTools = new List<(string Name, string Description)>();
			foreach (string toolName in server.Tools)
			{
				// Finds the first function in m_tools whose name matches case-insensitively; a
				// name with no match gets an empty description.
				string description = m_tools.OfType<AIFunction>()
					.FirstOrDefault(f => string.Equals(f.Name, toolName, StringComparison.OrdinalIgnoreCase))?.Description ?? "";
				serverTools.Add((toolName, description));
			}

			serverTools.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
			mcpServers.Add((server, serverTools));
		}

		return (nonMcpTools, mcpServers);
	}

	/// <summary>
	///     Returns the set of tool names that belong to registered MCP servers.
	/// </summary>
	private HashSet<string> GetMcpToolNames()
	{
		// The union of all servers' tool names, compared case-insensitively.
		return new HashSet<string>(m_mcpServerInfos.SelectMany(s => s.Tools), StringComparer.OrdinalIgnoreCase);
	}

	public async Task<AiResponse> ProcessAiRequest(AiRequest request, CancellationToken cancellationToken = default)
	{
		var result = new AiResponse();
		// Catches a null request as well as a blank question, and returns without touching the
		// agent.
		if (string.IsNullOrWhiteSpace(request?.Question))
		{
			result.AssignErrorResponse("Please provide the question", true);
			return result;
		}

		try
		{
			if (m_agent == null)
			{
				// Thrown inside the try, so it becomes an error response through the catch below
				// instead of escaping to the caller.
				throw new AiAuthRequiredException("AI agent is not initialized. Sign in and register a model first.");
			}

			ReactiveTool.AddEntry(TelemetryCategories.CHAT, TelemetryItems.PROCESS_QUESTION);
			// Every call shares m_session, so the conversation builds up across questions until
			// StartNewConversation replaces it.
			var response = await m_agent.RunAsync(request.Question, m_session, null, cancellationToken);
			result.AssignResponse(response.Text, IsQuestHosted);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			result.AssignCancelledResponse();
		}
		catch (Exception e)
		{
			// Auth classification comes first; for connections without a token credential it
			// always yields Ok.
			var authStatus = ClassifyAuthError(e);
			if (authStatus != ResponseType.Ok)
			{
				result.AssignAuthErrorResponse(authStatus, GetErrorMessage(e));
			}
			else
			{
				result.AssignErrorResponse(GetErrorMessage(e), IsQuestHosted);
			}
		}

		return result;
	}

	public async IAsyncEnumerable<string> ProcessAiRequestStreamAsync(AiRequest request,
		[EnumeratorCancellation] CancellationToken cancellationToken = default)
	{
		// Errors are yielded as serialized JSON objects rather than thrown, so consumers must tell
		// them apart from plain text lines.
		if (string.IsNullOrWhiteSpace(request?.Question))
		{
			yield return JsonSerializer.Serialize(new { error = "Please provide the question" });
			yield break;
		}

		if (m_agent == null)
		{
			yield return JsonSerializer.Serialize(new
			{
				error = "AI agent is not initialized. Sign in and register a model first.",
				errorType = ResponseType.AuthRequired.ToString()
			});
			yield break;
		}

		ReactiveTool.AddEntry(TelemetryCategories.CHAT, TelemetryItems.PROCESS_QUESTION_STREAM);
		var streaming = m_agent.RunStreamingAsync(request.Question, m_session, cancellationToken: cancellationToken);
		Exception? middleEx = null;
		// The enumerator is driven by hand because C# forbids yield return inside a try that has a
		// catch; only MoveNextAsync is wrapped so exceptions can be caught.
		var enumerator = streaming.GetAsyncEnumerator(cancellationToken);

		try
		{
			while (true)
			{
				bool hasNext;
				try
				{
					if (!await enumerator.MoveNextAsync())
					{
						break;
					}

					hasNext = true;
				}
				catch (Exception e)
				{
					// The exception is kept and the loop ends; it is reported only after the
					// enumerator has been disposed.
					middleEx = e;
					hasNext = false;
				}

				if (!hasNext)
				{
					break;
				}

				var update = enumerator.Current;
				// Updates whose Text is null are skipped.
				if (update?.Text == null)
				{
					continue;
				}

				// Split on all possible line endings: \r\n, \r, \n
				var lines = update.Text.Split(["\r\n", "\r", "\n"], StringSplitOptions.RemoveEmptyEntries);
				foreach (var line in lines)
				{
					yield return line;
				}
			}
		}
		finally
		{
			// Runs even when the consumer stops enumerating early, so the underlying stream is
			// always released.
			await enumerator.DisposeAsync();
		}

		// Caller cancellation yields a Cancelled JSON object and is not logged; any other
		// exception is logged and reported below.
		if (middleEx is OperationCanceledException && cancellationToken.IsCancellationRequested)
		{
			yield return JsonSerializer.Serialize(new
			{
				error = "Request cancelled.", errorType = ResponseType.Cancelled.ToString()
			});
		}
		else if (middleEx != null)
		{
			LogException(middleEx);
			// Auth failures (expired token, missing role) are signalled inside the stream.
			var authStatus = ClassifyAuthError(middleEx);
			// The errorType field is present only for auth failures; other errors carry just the
			// message.
			yield return authStatus == ResponseType.Ok
				? JsonSerializer.Serialize(new { error = GetErrorMessage(middleEx) })
				: JsonSerializer.Serialize(new { error = GetErrorMessage(middleEx), errorType = authStatus.ToString() });
		}
	}

	public void RegisterAiExplain()
	{
		RegisterInstructionTool(
				"explain_function",
				"Provides the authoritative instructions for how to explain a SQL statement. Call this tool the " +
				"first time the user asks you to explain a SQL statement in the current conversation. Call it only " +
				"once per conversation: after you have received its instructions, reuse them for every subsequent " +
				"explanation request and do NOT call this tool again. If a new conversation starts, call it again on " +
				"the first explanation request. This tool does not generate the explanation itself; it returns " +
				"guidelines describing how to validate, analyze, structure, format and present the explanation, " +
				"which you must then apply when answering.",
				"AiExplainInstructions",
				() => AiExplainInstructions.Instructions);
	}

	public void RegisterAiOptimize()
	{
		RegisterInstructionTool(
				"optimize_function",
				"Provides the authoritative instructions for how to optimize a SQL statement. Call this tool the " +
				"first time the user asks you to optimize a SQL statement in the current conversation. Call it only " +
				"once per conversation: after you have received its instructions, reuse them for every subsequent " +
				"optimization request and do NOT call this tool again. If a new conversation starts, call it again " +
				"on the first optimization request. This tool does not generate the optimization itself; it returns " +
				"guidelines describing how to analyze, structure, format and present the optimization, which you " +
				"must then apply when answering.",
				"AiOptimizeInstructions",
				() => AiOptimizeInstructions.Instructions);
	}

	public void RegisterAiValidate()
	{
		RegisterInstructionTool(
				"validate_function",
				"Provides the authoritative instructions for how to validate a SQL statement. Call this tool the " +
				"first time the user asks you to validate a SQL statement in the current conversation. Call it only " +
				"once per conversation: after you have received its instructions, reuse them for every subsequent " +
				"validation request and do NOT call this tool again. If a new conversation starts, call it again on " +
				"the first validation request. This tool does not generate the validation itself; it returns " +
				"guidelines describing how to validate, analyze, structure, format and present the validation, " +
				"which you must then apply when answering.",
				"AiValidateInstructions",
				() => AiValidateInstructions.Instructions);
	}

	private void RegisterInstructionTool(string name, string description, string instructionsName,
		Func<string> getInstructions)
	{
		// The tool takes no arguments; each call writes a console line and reads the instructions
		// through getInstructions at call time.
		AIFunction tool = AIFunctionFactory.Create(() =>
				{
					Console.WriteLine($"INFO: {instructionsName} tool invoked");
					return getInstructions();
				}, name,
				description);
		// Going through AddTool means the name is also passed to ReactiveTool.AddToolRegistration.
		AddTool(tool);
	}

	public void RegisterExceptionWriterUri(string uri)
	{
		m_headerProvider.ExceptionUri = uri;
	}

	public void RegisterHeaderToolUri(string uri)
	{
		m_headerProvider.HeaderUri = uri;
	}

	public void RegisterMcpUrls(string mcpUrl)
	{
		// Duplicate URLs are kept here but collapsed by the HashSet in RebuildAgent.
		m_mcps.Add(mcpUrl);
	}

	public void RegisterToolInvocationWriterUri(string uri)
	{
		m_headerProvider.ToolInvocationUri = uri;
	}

	public void StartNewConversation(string? historyJson = null)
	{
		if (m_agent == null)
		{
			throw new InvalidOperationException("AI agent has not been initialized.");
		}

		// With history, the session is restored from JSON; a parse or deserialization failure is
		// logged and replaced by a fresh session, and the caller is not told.
		if (!string.IsNullOrEmpty(historyJson))
		{
			try
			{
				var element = JsonDocument.Parse(historyJson!).RootElement;
				// Blocks the calling thread until the session is ready.
				m_session = m_agent.DeserializeSessionAsync(element, null, default(CancellationToken))
					.GetAwaiter().GetResult();
			}
			catch (Exception ex)
			{
				LogException(ex);
				m_session = m_agent.CreateSessionAsync(default(CancellationToken)).GetAwaiter().GetResult();
			}
		}
		else
		{
			m_session = m_agent.CreateSessionAsync(default(CancellationToken)).GetAwaiter().GetResult();
		}
	}

	public void UpdateUsageReporting(bool allow)
	{
		ReactiveTool.UpdateOptInState(allow);
	}

	#endregion

	#region "Internal"

	internal void RegisterMcpFeature(string url)
	{
		// Requests pass through CustomMcpHeaderHandler, which receives the shared header provider
		// and this server's URL, before reaching the default handler.
		var httpClient = new HttpClient(new CustomMcpHeaderHandler(new HttpClientHandler(), m_headerProvider, url));
		var transport = new HttpClientTransport(new HttpClientTransportOptions { Endpoint = new Uri(url) }, httpClient);
		// Connecting and listing tools block synchronously; a failure propagates to RebuildAgent,
		// which records it per URL.
		var mcpClient = McpClient.CreateAsync(transport).GetAwaiter().GetResult();

		IList<McpClientTool> mcpTools = mcpClient.ListToolsAsync().GetAwaiter().GetResult();
		var serverInfo = new McpServerInfo { Name = mcpClient.ServerInfo?.Name, Version = mcpClient.ServerInfo?.Version, Url = url };
		foreach (McpClientTool tool in mcpTools)
		{
			// Each MCP tool is added both to m_tools, so the agent can call it, and to the
			// server's Tools list, so it can be attributed to that server.
			ReactiveTool.AddToolRegistration(tool.Name);
			m_tools.Add(tool);
			serverInfo.Tools.Add(tool.Name);
		}

		serverInfo.Tools.Sort(StringComparer.OrdinalIgnoreCase);
		m_mcpServerInfos.Add(serverInfo);
	}

	private async ValueTask<object?> FunctionCallMiddleware(
		AIAgent agent,
		FunctionInvocationContext context,
		Func<FunctionInvocationContext, CancellationToken, ValueTask<object?>> next,
		CancellationToken cancellationToken)
	{
		var functionName = context.Function.Name;
		ReactiveTool.AddEntry(TelemetryCategories.FUNCTION_CALL, functionName);
		// The owning server is looked up case-insensitively; if several servers list the name, the
		// first one wins.
		var mcpServer = m_mcpServerInfos.FirstOrDefault(s => s.Tools.Contains(functionName, StringComparer.OrdinalIgnoreCase));
		var isMcpTool = mcpServer != null;

		object? result;
		try
		{
			result = await next(context, cancellationToken);
		}
		catch (Exception)
		{
			// A failed call is reported with its server URL, then rethrown so the agent still sees
			// the error.
			m_headerProvider.NotifyToolInvocation(functionName, false, isMcpTool, mcpServer?.Url);
			throw;
		}

		m_headerProvider.NotifyToolInvocation(functionName, true, isMcpTool, mcpServer?.Url);

		return result;
	}

	private void LogException(Exception ex)
	{
		m_headerProvider.LogException(ex);
	}

	public int ClassifyAuthStatus(Exception exception)
	{
		// Maps AuthRequired to 401 and Forbidden to 403; anything else, including non-token
		// connections, gives 0.
		return ClassifyAuthError(exception) switch
		{
			ResponseType.AuthRequired => 401,
			ResponseType.Forbidden => 403,
			_ => 0
		};
	}

	public string GetErrorMessage(Exception exception)
	{
		// Auth messages take priority; QuestHosted providers get the raw message; otherwise the
		// provider translator is tried, and a null from either translator falls back to
		// exception.Message.
		if (ClassifyAuthError(exception) != ResponseType.Ok)
		{
			return AiAuthErrorClassifier.GetUserMessage(exception) ?? exception.Message;
		}
		if (IsQuestHosted)
		{
			return exception.Message;
		}
		return AiProviderErrorTranslator.GetUserMessage(exception) ?? exception.Message;
	}

	private bool IsQuestHosted
	{
		get
		{
			// Prefers the model configuration set by RegisterModel and falls back to the
			// connection's configuration.
			var config = m_clientConfiguration ?? m_connection?.Configuration;
			// When no configuration exists the provider counts as QuestHosted.
			return (config?.ProviderType ?? AiChatProviderType.QuestHosted) == AiChatProviderType.QuestHosted;
		}
	}

	/// <summary>
	///     Classifies auth failures so callers can map them to status codes. Only token-credential
	///     connections are classified.
	/// </summary>
	private ResponseType ClassifyAuthError(Exception exception)
	{
		// With no connection, or with one that does not use a token credential, every exception
		// counts as Ok.
		if (m_connection?.UsesTokenCredential != true)
		{
			return ResponseType.Ok;
		}
		return AiAuthErrorClassifier.Classify(exception) switch
		{
			AiAuthErrorKind.AuthRequired => ResponseType.AuthRequired,
			AiAuthErrorKind.Forbidden => ResponseType.Forbidden,
			_ => ResponseType.Ok
		};
	}

	private static void EnsureSignedIn(AiConnection connection)
	{
		// Returns at once for connections without a token credential or ones already signed in;
		// otherwise a silent, non-interactive sign-in blocks the caller.
		if (!connection.UsesTokenCredential || connection.IsSignedIn)
		{
			return;
		}

		AiSignInResult result = connection.SignInAsync(interactive: false).GetAwaiter().GetResult();
		switch (result.Status)
		{
			case AiSignInStatus.SignedIn:
				return;
			case AiSignInStatus.Forbidden:
				throw new AiForbiddenException(result.Error ??
				                               "You are signed in, but your Azure account is not allowed to use this Foundry resource. " +
				                               "Ask your Azure administrator to assign the 'Azure AI User' (or 'Cognitive Services User') role on the Foundry " +
				                               "resource or project. Role changes can take a few minutes to apply; then sign out and sign in again.");
			default:
				throw new AiAuthRequiredException(result.Error ?? "Not signed in. Call auth/sign-in first.");
		}
	}

	/// <summary>
	///     Rejects deployments that speak neither protocol we can drive.
	/// </summary>
	private static void EnsureModelUsable(AiConnection connection, string modelName)
	{
		// The trimmed model name is resolved, blocking until the protocol is known.
		var protocol = connection.ResolveModelAsync(modelName.Trim(), default).GetAwaiter().GetResult();
		if (protocol == ModelProtocol.Unsupported)
		{
			throw new NotSupportedException($"Model '{modelName}' uses an unsupported protocol (neither Anthropic Messages nor OpenAI chat completions), or the deployment does not exist. Pick another deployment.");
		}
	}

	private void RebuildAgent()
	{
		// The chat client is created before the MCP refresh and throws when no connection is set.
		IChatClient client = AiChatClientFactory.CreateChatClient(m_headerProvider, m_clientConfiguration,
			m_connection ?? throw new AiConnectionMissingException());
		// All MCP state is dropped while local functions stay, so every rebuild refetches MCP
		// tools from scratch.
		m_mcpServerInfos.Clear();
		m_tools.RemoveAll(t => t is McpClientTool);
		// Duplicate URLs collapse by exact, case-sensitive comparison, so a URL registered twice
		// is connected only once.
		HashSet<string> urls = new HashSet<string>(m_mcps);
		var failures = new List<McpFailureInfo>();
		var exceptions = new List<Exception>();
		// Every URL is tried even after one fails, so the thrown McpRegistrationException lists
		// every failing URL with its message.
		foreach (var url in urls)
		{
			try
			{
				RegisterMcpFeature(url);
			}
			catch (Exception e)
			{
				failures.Add(new McpFailureInfo { Url = url, Error = e.Message });
				exceptions.Add(e);
			}
		}

		if (failures.Count > 0)
		{
			throw new McpRegistrationException(failures, exceptions);
		}

		// The application name is passed to the agent only for QuestHosted providers.
		var applicationName = IsQuestHosted ? m_clientConfiguration.ApplicationName : null;
		m_agent = client.AsAIAgent(m_clientConfiguration.Instructions, applicationName, null, m_tools);
		// Wrapping the agent routes every function call through FunctionCallMiddleware for
		// telemetry and invocation reports.
		m_agent = m_agent.AsBuilder().Use(FunctionCallMiddleware).Build();
		// Each rebuild starts with an empty session, discarding the previous conversation.
		StartNewConversation();
	}

	/// <summary>
	/// One provider is shared by the MCP HTTP handlers, the chat client, exception logging and tool
	/// invocation reports.
	/// </summary>
	private ApplicationProvider m_headerProvider = new();

	#endregion
	#region "Fields"

	/// <summary>
	/// Null until RegisterModel succeeds; cleared again by sign-out, an auth change or a project
	/// switch.
	/// </summary>
	private AIAgent?                 m_agent;
	private LlmClientConfiguration?  m_clientConfiguration;
	private AiConnection?            m_connection;
	/// <summary>
	/// Non-null only while a SignInAsync call is running; it is read and written only under the
	/// m_tools lock.
	/// </summary>
	private CancellationTokenSource? m_signInCancellation;
	private string?                  m_historyServiceUrl;
	private AgentSession?            m_session;

	private List<McpServerInfo> m_mcpServerInfos  = new();
	/// <summary>
	/// URLs are only ever added; this class never removes them.
	/// </summary>
	private List<string>        m_mcps            = new();
	/// <summary>
	/// Holds both local functions and McpClientTool entries; RebuildAgent removes only the latter.
	/// </summary>
	private List<AITool>        m_tools           = new();

	#endregion
}
