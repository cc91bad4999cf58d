/*
 * Works out whether a Foundry deployment speaks the Anthropic messages protocol or OpenAI chat
 * completions. The metadata helpers give a guess without any network call. ProbeProtocolAsync
 * sends real requests: the Anthropic probe first, then the OpenAI deployment check. Each request
 * runs through RetryInconclusiveAsync, which allows two attempts two seconds apart. Each probe
 * maps the HTTP status to true, false or null (inconclusive), and 401/403 answers are turned into
 * auth exceptions by GetAuthErrorAsync. All requests share one static HttpClient.
 */
namespace AlvaVio.Shared.Ai;

using AlvaVio.Ai;

/// <summary>
/// Resolves which request protocol a model deployment speaks, using model
/// metadata and probe requests against the deployment.
/// </summary>
internal static class AiProtocolResolver
{
    /// <summary>
    /// This client is shared by every probe. Its 30-second timeout makes a hung request throw
    /// TaskCanceledException, which the retry loop treats as inconclusive as long as the caller's
    /// token is not cancelled.
    /// </summary>
    private static readonly HttpClient s_httpClient = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Returns the protocol implied by the publisher (or, as a fallback, the
    /// model name). Returns <c>null</c> when neither is conclusive.
    /// </summary>
    public static ModelProtocol? ProtocolFromMetadata(string publisher, string modelName)
    {
        // Any non-blank publisher is conclusive, and the model name is then ignored. For example,
        // "Anthropic" gives Anthropic and "Meta" gives OpenAI.
        if (!string.IsNullOrWhiteSpace(publisher))
        {
            return publisher.Contains("anthropic", StringComparison.OrdinalIgnoreCase)
                ? ModelProtocol.Anthropic
                : ModelProtocol.OpenAI;
        }

        // A null model name gives null through the == true comparison. For example, "claude-3"
        // gives Anthropic, while any other name gives null, leaving the decision to probing.
        return modelName?.StartsWith("claude", StringComparison.OrdinalIgnoreCase) == true
            ? ModelProtocol.Anthropic
            : null;
    }

    /// <summary>
    /// Returns whether reported model capabilities indicate a chat model;
    /// no capabilities means "assume yes".
    /// </summary>
    public static bool IsChatModel(IReadOnlyDictionary<string, string> capabilities)
    {
        // Null or empty capabilities give true. Otherwise a key must match "chatCompletion" once
        // underscores are removed, ignoring case, so "chat_completion" also counts. Its value must
        // parse as bool true ("True" works). A dictionary holding only other keys gives false.
        return capabilities == null
            || capabilities.Count == 0
            || capabilities.Any(c => c.Key.Replace("_", string.Empty).Equals("chatCompletion", StringComparison.OrdinalIgnoreCase)
                && bool.TryParse(c.Value, out var chat) && chat);
    }

    /// <summary>
    /// Resolves the deployment's protocol: probes the Anthropic protocol first,
    /// then checks whether the deployment exists on the OpenAI protocol endpoint.
    /// </summary>
    public static async Task<ModelProtocol> ProbeProtocolAsync(AiConnection connection, string deploymentName, CancellationToken cancellationToken)
    {
        // The order matters because the OpenAI check counts HTTP 400 as an existing deployment, so
        // it is consulted only after the Anthropic probe answered no. Auth exceptions from either
        // call propagate unchanged.
        if (await ProbeAnthropicAsync(connection, deploymentName, cancellationToken))
        {
            return ModelProtocol.Anthropic;
        }

        return await OpenAiDeploymentExistsAsync(connection, deploymentName, cancellationToken)
            ? ModelProtocol.OpenAI
            : ModelProtocol.Unsupported;
    }

    /// <summary>
    /// Returns whether a minimal Anthropic-protocol messages request succeeds
    /// (HTTP 2xx); HTTP 400 or 404 means the deployment is not an Anthropic model.
    /// </summary>
    public static Task<bool> ProbeAnthropicAsync(
        AiConnection connection, string deploymentName, CancellationToken cancellationToken)
    {
        return RetryInconclusiveAsync(
            () => SendProbeAsync(connection, deploymentName, cancellationToken),
            deploymentName,
            cancellationToken);
    }

    /// <summary>
    /// Returns whether the deployment exists on the Foundry OpenAI protocol
    /// endpoint (deployment-scoped Azure OpenAI chat completions). A 2xx or 400
    /// answer means it exists; 404 (deployment not found) means it does not.
    /// </summary>
    public static Task<bool> OpenAiDeploymentExistsAsync(
        AiConnection connection, string deploymentName, CancellationToken cancellationToken)
    {
        return RetryInconclusiveAsync(
            () => SendOpenAiCheckAsync(connection, deploymentName, cancellationToken),
            deploymentName,
            cancellationToken);
    }

    private static async Task<bool> RetryInconclusiveAsync(
        Func<Task<bool?>> send,
        string deploymentName,
        CancellationToken cancellationToken)
    {
        // There are two attempts in total. If the first is inconclusive, the loop waits two
        // seconds and tries again. If the second is also inconclusive, it throws
        // InvalidOperationException carrying the last reason.
        const int Attempts = 2;

        // The loop has no exit condition and leaves only by a return or a throw.
        for (var attempt = 1; ; attempt++)
        {
            string reason;

            try
            {
                var result = await send();
                // Null is the probes' signal for a status they do not map, such as 429 or 500.
                if (result != null)
                {
                    return result.Value;
                }

                reason = "the service did not give a clear answer";
            }
            catch (Exception exception) when (
                (exception is HttpRequestException or TaskCanceledException)
                && !cancellationToken.IsCancellationRequested)
            {
                // The filter skips caller cancellation, so a TaskCanceledException with a
                // cancelled token propagates. One with an uncancelled token comes from the client
                // timeout. Other exceptions, including auth errors, are not caught and get no
                // retry.
                reason = exception.Message;
            }

            if (attempt >= Attempts)
            {
                throw new InvalidOperationException(
                    $"Could not determine the model type of Foundry deployment '{deploymentName}' ({reason}). Try again in a moment.");
            }

            // The wait honors the token, so cancelling during the pause ends the loop with a
            // cancellation exception.
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
        }
    }

    private static async Task<bool?> SendOpenAiCheckAsync(AiConnection connection, string deploymentName, CancellationToken cancellationToken)
    {
        // Builds the deployment-scoped chat completions URL on the resource endpoint. The
        // deployment name is escaped, so "my model" becomes "my%20model".
        var url = FoundryEndpoint.GetResourceEndpoint(connection.Configuration.Endpoint)
            + "openai/deployments/" + Uri.EscapeDataString(deploymentName) + "/chat/completions?api-version=2024-10-21";

        // Asking for max_tokens 1 with a one-word prompt keeps a successful probe as small as
        // possible.
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent("{\"max_tokens\":1,\"messages\":[{\"role\":\"user\",\"content\":\"ping\"}]}", System.Text.Encoding.UTF8, "application/json")
        };

        // A null credential means API key auth. Otherwise a bearer token is requested for the
        // Cognitive Services scope.
        var credential = connection.GetCredential();
        if (credential != null)
        {
            var token = await credential.GetTokenAsync(
                new Azure.Core.TokenRequestContext(new[] { FoundryEndpoint.CognitiveServicesScope }), cancellationToken);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token.Token);
        }
        else
        {
            // A null ApiKey is sent as an empty header value rather than omitting the header.
            request.Headers.Add("api-key", connection.Configuration.ApiKey ?? string.Empty);
        }

        using var response = await s_httpClient.SendAsync(request, cancellationToken);

        switch (response.StatusCode)
        {
            case >= System.Net.HttpStatusCode.OK and < System.Net.HttpStatusCode.MultipleChoices:
            // A 400 still counts as existing, because only 404 is taken to mean the deployment is
            // missing.
            case System.Net.HttpStatusCode.BadRequest:
                return true;

            case System.Net.HttpStatusCode.NotFound:
                return false;

            case System.Net.HttpStatusCode.Unauthorized:
            case System.Net.HttpStatusCode.Forbidden:
                throw await GetAuthErrorAsync(response, credential, cancellationToken);

            // Any other status is inconclusive and leads the caller to retry.
            default:
                return null;
        }
    }

    private static async Task<bool?> SendProbeAsync(AiConnection connection, string deploymentName, CancellationToken cancellationToken)
    {
        // The deployment name goes into the JSON "model" field and is serialized, so quotes and
        // backslashes in it are escaped.
        var endpoint = AnthropicFoundryChatClient.NormalizeEndpoint(connection.Configuration.Endpoint);
        var body = "{\"model\":" + System.Text.Json.JsonSerializer.Serialize(deploymentName)
            + ",\"max_tokens\":1,\"messages\":[{\"role\":\"user\",\"content\":\"ping\"}]}";

        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint + "/v1/messages")
        {
            Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json")
        };

        // The Anthropic messages API expects this version header on every request.
        request.Headers.Add("anthropic-version", "2023-06-01");

        var credential = connection.GetCredential();
        if (credential != null)
        {
            var token = await credential.GetTokenAsync(
                new Azure.Core.TokenRequestContext(new[] { FoundryEndpoint.CognitiveServicesScope }), cancellationToken);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token.Token);
        }
        else
        {
            // The Anthropic route takes the key in x-api-key, while the OpenAI check uses api-key.
            request.Headers.Add("x-api-key", connection.Configuration.ApiKey ?? string.Empty);
        }

        // Any 2xx means the deployment speaks the Anthropic messages API.
        using var response = await s_httpClient.SendAsync(request, cancellationToken);

        switch (response.StatusCode)
        {
            case >= System.Net.HttpStatusCode.OK and < System.Net.HttpStatusCode.MultipleChoices:
                return true;

            // Unlike the OpenAI check, a 400 here counts as "not Anthropic".
            case System.Net.HttpStatusCode.BadRequest:
            case System.Net.HttpStatusCode.NotFound:
                return false;

            case System.Net.HttpStatusCode.Unauthorized:
            case System.Net.HttpStatusCode.Forbidden:
                throw await GetAuthErrorAsync(response, credential, cancellationToken);

            default:
                return null;
        }
    }

    /// <summary>
    /// Classifies a 401/403 answer: a key mismatch, a missing role assignment or an expired sign-in.
    /// </summary>
    private static async Task<Exception> GetAuthErrorAsync(
        HttpResponseMessage response,
        Azure.Core.TokenCredential credential,
        CancellationToken cancellationToken)
    {
        // On the API key path the response body is not read, and the message is always a key
        // mismatch.
        if (credential == null)
        {
            return new InvalidOperationException(
                $"Foundry rejected the API key (HTTP {(int)response.StatusCode}). Check that the API key belongs to this Foundry resource.");
        }

        var body = await response.Content.ReadAsStringAsync(cancellationToken);

        // A 403 is always a role problem. A 401 counts as one only when the classifier finds a
        // permission-denied error in the body; otherwise it is treated as a missing or expired
        // sign-in.
        if (response.StatusCode == System.Net.HttpStatusCode.Forbidden || AiAuthErrorClassifier.IsPermissionDenied(body))
        {
            return new AiForbiddenException(
                "You are signed in, but your Azure account is not allowed to use this Foundry resource. " +
                "Ask your Azure administrator to assign the 'Azure AI User' (or 'Cognitive Services User') role on the Foundry resource or project. " +
                "Role changes can take a few minutes to apply; then sign out and sign in again.",
                null);
        }

        return new AiAuthRequiredException("Your Azure sign-in is missing or has expired. Sign in again.", null);
    }
}
