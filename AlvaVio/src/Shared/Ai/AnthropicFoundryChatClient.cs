/*
 * Adapts Microsoft.Extensions.AI chat calls to the Anthropic Messages API by posting JSON to the
 * normalized endpoint's /v1/messages path. Both entry points build the body with BuildPayload and
 * send it through SendWithRetryAsync, which rebuilds the request with fresh authentication on each
 * attempt and retries transient failures. The non-streaming path parses the full JSON reply into
 * content blocks. The streaming path reads server-sent event lines, yields text as it arrives and
 * assembles tool-call arguments across delta events keyed by block index. The HttpClient is
 * disposed only when this class created it.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Azure.Core;
using Microsoft.Extensions.AI;

namespace AlvaVio.Shared.Ai;

/// <summary>
/// IChatClient for Anthropic models hosted as Foundry serverless deployments.
/// Speaks the Anthropic Messages API directly and targets the
/// <c>https://{resource}.services.ai.azure.com/anthropic</c> endpoint.
/// </summary>
internal sealed class AnthropicFoundryChatClient : IChatClient
{
   /// <summary>
   /// Sent as the anthropic-version header on every request built by CreateRequestAsync.
   /// </summary>
   private const string ApiVersion = "2023-06-01";
   /// <summary>
   /// Becomes max_tokens whenever the options give no MaxOutputTokens, so the field is always
   /// present in the payload.
   /// </summary>
   private const int DefaultMaxTokens = 4096;
   /// <summary>
   /// Allows at most MaxRetries + 1 = 4 send attempts per call; the fourth response or exception
   /// goes back to the caller.
   /// </summary>
   private const int MaxRetries = 3;
   /// <summary>
   /// Upper bound on any single wait, whether it comes from a Retry-After header or from
   /// exponential backoff.
   /// </summary>
   private static readonly TimeSpan s_maxRetryDelay = TimeSpan.FromSeconds(30);

   /// <summary>
   /// Holds an empty string when no key is passed, so CreateRequestAsync tests it with
   /// IsNullOrEmpty rather than for null.
   /// </summary>
   private readonly string m_apiKey;
   private readonly string m_baseUrl;
   private readonly TokenCredential? m_credential;
   private readonly HttpClient m_httpClient;
   private readonly string m_modelName;
   /// <summary>
   /// True only when the constructor created its own HttpClient, so Dispose leaves a
   /// caller-supplied client open.
   /// </summary>
   private readonly bool m_ownsHttpClient;

   public AnthropicFoundryChatClient(string endpoint, string modelName, string? apiKey, TokenCredential? credential, HttpClient? httpClient = null)
   {
      // Metadata below is built from this normalized URL, so new Uri throws here if the endpoint
      // does not reduce to an absolute address.
      m_baseUrl = NormalizeEndpoint(endpoint);
      m_modelName = modelName;
      m_apiKey = apiKey ?? string.Empty;
      m_credential = credential;
      m_ownsHttpClient = httpClient is null;
      m_httpClient = httpClient ?? new HttpClient();

      Metadata = new ChatClientMetadata("AnthropicFoundry", new Uri(m_baseUrl), modelName);
   }

   public ChatClientMetadata Metadata { get; }

   public void Dispose()
   {
      if (m_ownsHttpClient)
      {
         m_httpClient.Dispose();
      }
   }

   /// <summary>
   /// Sends one non-streaming request and maps the whole JSON reply onto a single assistant
   /// message, with model, id, finish reason and token usage when present.
   /// </summary>
   public async Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
   {
      JsonObject payload = BuildPayload(messages, options, stream: false);

      // ResponseContentRead buffers the full body before returning, so reading it as a string
      // cannot stall on a half-received stream.
      using (HttpResponseMessage response = await SendWithRetryAsync(payload, HttpCompletionOption.ResponseContentRead, cancellationToken))
      {
         string body = await response.Content.ReadAsStringAsync(cancellationToken);
         // Any non-2xx status, including a transient one left over after retries ran out, throws
         // here with the response body in the message.
         EnsureSuccess(response.StatusCode, body);

         using JsonDocument json = JsonDocument.Parse(body);
         JsonElement root = json.RootElement;

         // Only text and tool_use blocks become contents; any other block type in the reply is
         // dropped.
         ChatResponse result = new(new ChatMessage(ChatRole.Assistant, ParseContentBlocks(root)))
         {
            // Falls back to the configured model name when the reply omits the model field.
            ModelId = root.TryGetProperty("model", out JsonElement model) ? model.GetString() : m_modelName,
            ResponseId = root.TryGetProperty("id", out JsonElement id) ? id.GetString() : null,
         };

         // A missing stop_reason leaves FinishReason null, while an unrecognised value maps to
         // Stop.
         result.FinishReason = root.TryGetProperty("stop_reason", out JsonElement stopReason) ? MapFinishReason(stopReason.GetString()) : null;
         result.Usage = root.TryGetProperty("usage", out JsonElement usage) ? MapUsage(usage) : null;

         return result;
      }
   }

   /// <summary>
   /// With no key, returns this instance for any type it is assignable to, and returns Metadata for
   /// ChatClientMetadata; every keyed request gets null.
   /// </summary>
   public object? GetService(Type serviceType, object? serviceKey = null)
   {
      if (serviceKey is null && serviceType.IsInstanceOfType(this))
      {
         return this;
      }

      if (serviceKey is null && serviceType == typeof(ChatClientMetadata))
      {
         return Metadata;
      }

      return null;
   }

   /// <summary>
   /// Streams the reply as updates: one per non-empty text fragment, one per completed tool call
   /// and one carrying the finish reason.
   /// </summary>
   public async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
   {
      JsonObject payload = BuildPayload(messages, options, stream: true);

      // ResponseHeadersRead returns once headers arrive, so the body can be read line by line
      // while the server is still sending it.
      using (HttpResponseMessage response = await SendWithRetryAsync(payload, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
      {
         // The error body is read in full first so the thrown exception includes the server's
         // message.
         if (!response.IsSuccessStatusCode)
         {
            string errorBody = await response.Content.ReadAsStringAsync(cancellationToken);
            EnsureSuccess(response.StatusCode, errorBody);
         }

         using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken);
         using StreamReader reader = new(stream);

         // Keyed by the event's content-block index; a tool_use block gets an entry at start,
         // gathers partial JSON from deltas and is emitted and removed at its stop event.
         Dictionary<int, (string Id, string Name, StringBuilder ArgumentsJson)> pendingToolCalls = new();
         string? line;
         while ((line = await reader.ReadLineAsync(cancellationToken)) is not null)
         {
            // Event-name lines, blank separators and anything else without the data: prefix are
            // skipped, because each JSON payload carries its own type field.
            if (!line.StartsWith("data:", StringComparison.Ordinal))
            {
               continue;
            }

            // For example, "data: {\"type\":\"ping\"}" becomes the bare JSON object, and a
            // "[DONE]" marker or an empty payload is skipped.
            string data = line["data:".Length..].Trim();
            if (data.Length == 0 || data == "[DONE]")
            {
               continue;
            }

            // A data line that fails to parse is skipped rather than ending the stream.
            JsonDocument event_;
            try
            {
               event_ = JsonDocument.Parse(data);
            }
            catch (JsonException)
            {
               continue;
            }

            using (event_)
            {
               JsonElement root = event_.RootElement;
               string? type = root.TryGetProperty("type", out JsonElement typeElement) ? typeElement.GetString() : null;
               // The index defaults to 0 when it is absent or not a number.
               int index = root.TryGetProperty("index", out JsonElement indexElement) && indexElement.ValueKind == JsonValueKind.Number ? indexElement.GetInt32() : 0;

               switch (type)
               {
                  case "content_block_start":
                     // Text blocks need no entry at start, because their deltas are yielded
                     // directly.
                     if (root.TryGetProperty("content_block", out JsonElement block) && GetString(block, "type") == "tool_use")
                     {
                        pendingToolCalls[index] = (GetString(block, "id") ?? string.Empty, GetString(block, "name") ?? string.Empty, new StringBuilder());
                     }

                     break;

                  case "content_block_delta":
                     if (!root.TryGetProperty("delta", out JsonElement delta))
                     {
                        break;
                     }

                     switch (GetString(delta, "type"))
                     {
                        case "text_delta":
                           string? text = GetString(delta, "text");
                           if (!string.IsNullOrEmpty(text))
                           {
                              yield return new ChatResponseUpdate(ChatRole.Assistant, text) { ModelId = m_modelName };
                           }

                           break;

                        case "input_json_delta":
                           // Fragments are appended in arrival order and parsed only at the
                           // block's stop, since a single fragment is usually not valid JSON on
                           // its own.
                           if (pendingToolCalls.TryGetValue(index, out var pending))
                           {
                              pending.ArgumentsJson.Append(GetString(delta, "partial_json"));
                           }

                           break;
                     }

                     break;

                  case "content_block_stop":
                     // Remove fetches and clears the entry in one step; a stop for a text block
                     // finds no entry and yields nothing.
                     if (pendingToolCalls.Remove(index, out var completed))
                     {
                        // Arguments that are empty or malformed after concatenation become an
                        // empty dictionary through ParseArguments.
                        yield return new ChatResponseUpdate(ChatRole.Assistant, new List<AIContent>(1)
                           {
                              new FunctionCallContent(completed.Id, completed.Name, ParseArguments(completed.ArgumentsJson.ToString()))
                           })
                           { ModelId = m_modelName };
                     }

                     break;

                  case "message_delta":
                     // A message_delta without a stop_reason produces no update.
                     if (root.TryGetProperty("delta", out JsonElement messageDelta) && messageDelta.TryGetProperty("stop_reason", out JsonElement stopReason))
                     {
                        yield return new ChatResponseUpdate { Role = ChatRole.Assistant, ModelId = m_modelName, FinishReason = MapFinishReason(stopReason.GetString()) };
                     }

                     break;

                  case "error":
                     // Falls back to the raw data text when the event has no error object; the
                     // throw ends the stream after any updates already yielded.
                     string? errorMessage = root.TryGetProperty("error", out JsonElement error) ? GetString(error, "message") : data;
                     throw new InvalidOperationException($"Anthropic Foundry stream error: {errorMessage}");
               }
            }
         }
      }
   }

   internal static string NormalizeEndpoint(string endpoint)
   {
      string resource = FoundryEndpoint.GetResourceEndpoint(endpoint).TrimEnd('/');
      return resource.EndsWith("/anthropic", StringComparison.OrdinalIgnoreCase) ? resource : resource + "/anthropic";
   }

   /// <summary>
   /// Maps Extensions.AI messages/options onto the Anthropic Messages API request shape: the system
   /// prompt is hoisted into a top-level <c>system</c> field and consecutive same-role turns are
   /// merged because the API rejects same-role back-to-back messages.
   /// </summary>
   internal JsonObject BuildPayload(IEnumerable<ChatMessage> messages, ChatOptions? options, bool stream)
   {
      // Instructions come first, then system messages in their original order, joined by blank
      // lines into the system field.
      List<string> systemParts = new();
      if (!string.IsNullOrWhiteSpace(options?.Instructions))
      {
         systemParts.Add(options!.Instructions!);
      }

      JsonArray msgArray = new();
      string? lastRole = null;

      foreach (ChatMessage message in messages)
      {
         if (message.Role == ChatRole.System)
         {
            // Only the message's text survives; any non-text content in a system message is
            // dropped.
            string text = message.Text;
            if (!string.IsNullOrWhiteSpace(text))
            {
               systemParts.Add(text);
            }

            continue;
         }

         // A message that yields no blocks, such as one holding only empty text, is skipped and
         // leaves lastRole unchanged, so the messages on either side may still merge.
         JsonArray content = ConvertContents(message.Contents);
         if (content.Count == 0)
         {
            continue;
         }

         // Every role other than assistant, including tool, is sent as user, so tool results merge
         // with neighbouring user turns.
         string role = message.Role == ChatRole.Assistant ? "assistant" : "user";
         // lastRole is set only after an add, so msgArray[^1] exists whenever the roles match. For
         // example, a user "hi" followed by a tool result becomes one user message holding two
         // blocks.
         if (role == lastRole && msgArray[^1] is JsonObject lastMessage && lastMessage["content"] is JsonArray lastContent)
         {
            foreach (JsonNode? block in content)
            {
               // DeepClone is needed because each block already has the new content array as its
               // parent, and a JsonNode cannot be attached to a second parent.
               lastContent.Add(block!.DeepClone());
            }

            continue;
         }

         msgArray.Add(new JsonObject
         {
            ["role"] = role,
            ["content"] = content
         });

         lastRole = role;
      }

      JsonObject payload = new()
      {
         ["model"] = m_modelName,
         ["messages"] = msgArray,
         ["max_tokens"] = options?.MaxOutputTokens ?? DefaultMaxTokens,
         ["stream"] = stream
      };

      if (systemParts.Count > 0)
      {
         payload["system"] = string.Join("\n\n", systemParts);
      }

      if (options?.Temperature is float temperature)
      {
         payload["temperature"] = temperature;
      }

      if (options?.TopP is float topP)
      {
         payload["top_p"] = topP;
      }

      if (options?.StopSequences is { Count: > 0 } stops)
      {
         // Stop sequences are added only when the list has at least one entry.
         payload["stop_sequences"] = new JsonArray(stops.Select(s => JsonValue.Create(s)).ToArray());
      }

      JsonArray tools = BuildTools(options);
      if (tools.Count > 0)
      {
         payload["tools"] = tools;

         // tool_choice is sent only alongside a non-empty tools list; options cannot be null here
         // because a non-empty list requires options.Tools.
         JsonObject? toolChoice = BuildToolChoice(options!.ToolMode);
         if (toolChoice is not null)
         {
            payload["tool_choice"] = toolChoice;
         }
      }

      return payload;
   }

   /// <summary>
   /// Keeps only AIFunctionDeclaration tools and passes each one's JSON schema as input_schema.
   /// </summary>
   private static JsonArray BuildTools(ChatOptions? options)
   {
      JsonArray tools = new();
      if (options?.Tools is null)
      {
         return tools;
      }

      foreach (AITool tool in options.Tools)
      {
         if (tool is not AIFunctionDeclaration function)
         {
            continue;
         }

         // The schema is reparsed from raw text into a fresh node; a non-object root becomes an
         // empty object. For example, {} is sent as {"type":"object","properties":{}}.
         JsonObject schema = JsonNode.Parse(function.JsonSchema.GetRawText()) as JsonObject ?? new JsonObject();
         if (schema["type"] is null)
         {
            schema["type"] = "object";
         }

         if (schema["properties"] is null)
         {
            schema["properties"] = new JsonObject();
         }

         tools.Add(new JsonObject
         {
            ["name"] = function.Name,
            ["description"] = function.Description ?? string.Empty,
            ["input_schema"] = schema
         });
      }

      return tools;
   }

   /// <summary>
   /// None maps to "none", Required with a function name forces that tool, Required without one
   /// maps to "any", and other modes return null so the field is omitted.
   /// </summary>
   private static JsonObject? BuildToolChoice(ChatToolMode toolMode)
   {
      return toolMode switch
      {
         NoneChatToolMode => new JsonObject { ["type"] = "none" },
         RequiredChatToolMode req when req.RequiredFunctionName is { } name => new JsonObject { ["type"] = "tool", ["name"] = name },
         RequiredChatToolMode => new JsonObject { ["type"] = "any" },
         _ => null // AutoChatToolMode or unspecified: Anthropic's default — omit the field
      };
   }

   /// <summary>
   /// Converts only text, function-call and function-result contents; every other content type is
   /// ignored. Continue in the empty-text case moves to the next item of the foreach.
   /// </summary>
   private static JsonArray ConvertContents(IEnumerable<AIContent> contents)
   {
      JsonArray blocks = new();
      foreach (AIContent content in contents)
      {
         switch (content)
         {
            case TextContent text:
               if (string.IsNullOrEmpty(text.Text))
               {
                  continue;
               }

               blocks.Add(new JsonObject { ["type"] = "text", ["text"] = text.Text });
               break;

            case FunctionCallContent call:
               blocks.Add(new JsonObject
               {
                  ["type"] = "tool_use",
                  ["id"] = call.CallId,
                  ["name"] = call.Name,
                  ["input"] = JsonSerializer.SerializeToNode(call.Arguments ?? new Dictionary<string, object?>()) ?? new JsonObject()
               });
               break;

            case FunctionResultContent result:
               JsonObject resultBlock = new()
               {
                  ["type"] = "tool_result",
                  ["tool_use_id"] = result.CallId,
                  ["content"] = FormatToolResult(result)
               };

               // is_error is set whenever an exception is attached, even if a result is also
               // present.
               if (result.Exception is not null)
               {
                  resultBlock["is_error"] = true;
               }

               blocks.Add(resultBlock);
               break;
         }
      }

      return blocks;
   }

   /// <summary>
   /// Uses the exception message only when there is no result. Otherwise, a JsonElement string "ok"
   /// is sent as ok without quotes, other JSON elements as raw text and any other value as
   /// serialized JSON.
   /// </summary>
   private static string FormatToolResult(FunctionResultContent result)
   {
      if (result.Exception is not null && result.Result is null)
      {
         return result.Exception.Message;
      }

      return result.Result switch
      {
         string s => s,
         JsonElement el => el.ValueKind == JsonValueKind.String ? el.GetString() ?? string.Empty : el.GetRawText(),
         null => string.Empty,
         _ => JsonSerializer.Serialize(result.Result)
      };
   }

   private static List<AIContent> ParseContentBlocks(JsonElement root)
   {
      List<AIContent> content = new();
      if (!root.TryGetProperty("content", out JsonElement blocks) || blocks.ValueKind != JsonValueKind.Array)
      {
         return content;
      }

      foreach (JsonElement block in blocks.EnumerateArray())
      {
         switch (GetString(block, "type"))
         {
            case "text":
               content.Add(new TextContent(GetString(block, "text") ?? string.Empty));
               break;

            case "tool_use":
               IDictionary<string, object?>? arguments = block.TryGetProperty("input", out JsonElement input) ? ParseArguments(input.GetRawText()) : null;
               content.Add(new FunctionCallContent(GetString(block, "id") ?? string.Empty, GetString(block, "name") ?? string.Empty, arguments));
               break;
         }
      }

      return content;
   }

   /// <summary>
   /// Returns an empty dictionary for blank or malformed JSON. Values deserialized as object come
   /// back as JsonElement under System.Text.Json defaults.
   /// </summary>
   private static IDictionary<string, object?> ParseArguments(string json)
   {
      if (string.IsNullOrWhiteSpace(json))
      {
         return new Dictionary<string, object?>();
      }

      try
      {
         return JsonSerializer.Deserialize<Dictionary<string, object?>>(json)!;
      }
      catch (JsonException)
      {
         return new Dictionary<string, object?>();
      }
   }

   /// <summary>
   /// Returns null when the element is not an object, lacks the property, or holds a non-string
   /// value.
   /// </summary>
   private static string? GetString(JsonElement element, string propertyName)
   {
      return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(propertyName, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
   }

   /// <summary>
   /// Maps tool_use to ToolCalls, max_tokens to Length and refusal to ContentFilter; every other
   /// non-null reason becomes Stop.
   /// </summary>
   private static ChatFinishReason? MapFinishReason(string? stopReason)
   {
      return stopReason switch
      {
         "tool_use" => ChatFinishReason.ToolCalls,
         "max_tokens" => ChatFinishReason.Length,
         "refusal" => ChatFinishReason.ContentFilter,
         null => null,
         _ => ChatFinishReason.Stop // end_turn, stop_sequence, pause_turn
      };
   }

   private static UsageDetails MapUsage(JsonElement usage)
   {
      // A count that is missing or not a number reads as null.
      long? Read(string name) => usage.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number ? value.GetInt64() : null;

      long? input = Read("input_tokens");
      long? output = Read("output_tokens");
      return new UsageDetails
      {
         InputTokenCount = input,
         OutputTokenCount = output,
         TotalTokenCount = input.HasValue && output.HasValue ? input.Value + output.Value : null
      };
   }

   private static void EnsureSuccess(HttpStatusCode statusCode, string body)
   {
      int code = (int)statusCode;
      if (code >= 200 && code < 300)
      {
         return;
      }

      // Carries the status code on the exception, so callers can inspect it without parsing the
      // message.
      throw new HttpRequestException($"Anthropic Foundry request failed with status {(int)statusCode}: {body}", null, statusCode);
   }

   /// <summary>
   /// Builds a new request on every pass because an HttpRequestMessage cannot be sent twice, which
   /// also fetches a fresh token. Without Retry-After, the waits are 1, 2 and 4 seconds.
   /// </summary>
   private async Task<HttpResponseMessage> SendWithRetryAsync(JsonObject payload, HttpCompletionOption completionOption, CancellationToken cancellationToken)
   {
      int attempt = 0;

      while (true)
      {
         using HttpRequestMessage request = await CreateRequestAsync(payload, cancellationToken);
         HttpResponseMessage response;

         try
         {
            response = await m_httpClient.SendAsync(request, completionOption, cancellationToken);
         }
         catch (HttpRequestException) when (attempt < MaxRetries)
         {
            await Task.Delay(GetRetryDelay(attempt, null), cancellationToken);
            attempt++;
            continue;
         }

         // The last response is returned even when its status is transient, and the caller's
         // EnsureSuccess then throws.
         if (attempt >= MaxRetries || !IsTransient(response.StatusCode))
         {
            return response;
         }

         TimeSpan delay = GetRetryDelay(attempt, response.Headers.RetryAfter);
         // Disposing before the wait releases the connection instead of holding it through the
         // delay.
         response.Dispose();

         await Task.Delay(delay, cancellationToken);
         attempt++;
      }
   }

   private static bool IsTransient(HttpStatusCode statusCode)
   {
      // 529 is treated as transient alongside the usual timeout, throttling and gateway codes.
      return (int)statusCode switch
      {
         408 or 429 or 500 or 502 or 503 or 504 or 529 => true,
         _ => false
      };
   }

   /// <summary>
   /// A Retry-After of 120 seconds is capped to 30, a date in the past gives zero, and without the
   /// header attempt n waits 2^n seconds, capped at 30.
   /// </summary>
   private static TimeSpan GetRetryDelay(int attempt, RetryConditionHeaderValue? retryAfter)
   {
      if (retryAfter?.Delta is TimeSpan delta)
      {
         return delta < TimeSpan.Zero ? TimeSpan.Zero : (delta > s_maxRetryDelay ? s_maxRetryDelay : delta);
      }

      if (retryAfter?.Date is DateTimeOffset date)
      {
         TimeSpan delay = date - DateTimeOffset.UtcNow;
         return delay < TimeSpan.Zero ? TimeSpan.Zero : (delay > s_maxRetryDelay ? s_maxRetryDelay : delay);
      }

      double seconds = Math.Min(Math.Pow(2, attempt), s_maxRetryDelay.TotalSeconds);
      return TimeSpan.FromSeconds(seconds);
   }

   private async Task<HttpRequestMessage> CreateRequestAsync(JsonObject payload, CancellationToken cancellationToken)
   {
      HttpRequestMessage request = new(HttpMethod.Post, m_baseUrl + "/v1/messages")
      {
         Content = new StringContent(payload.ToJsonString(), System.Text.Encoding.UTF8, "application/json")
      };

      request.Headers.Add("anthropic-version", ApiVersion);

      // A credential takes priority; the API key header is added only when no credential is given
      // and the key is non-empty, otherwise the request is unauthenticated.
      if (m_credential is not null)
      {
         AccessToken token = await m_credential.GetTokenAsync(new TokenRequestContext([FoundryEndpoint.CognitiveServicesScope]), cancellationToken);
         request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Token);
      }
      else if (!string.IsNullOrEmpty(m_apiKey))
      {
         request.Headers.Add("x-api-key", m_apiKey);
      }

      return request;
   }
}
