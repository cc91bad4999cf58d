/*
 * Adapts Amazon Bedrock's Converse and ConverseStream calls to the Microsoft.Extensions.AI chat
 * interface. Both request paths go through the same steps: system messages become the request's
 * System blocks, the other messages become user or assistant turns, and temperature, token and
 * tool settings are attached only when they are set. Replies are converted the other way: Bedrock
 * content blocks become text and function-call contents, and stop reasons and token usage are
 * mapped to the library's types. Tool schemas and call arguments move between System.Text.Json
 * elements and the SDK's Document type through recursive converters, and the streaming path keeps
 * state so a tool call's input fragments are joined before it is emitted.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Amazon;
using Amazon.BedrockRuntime;
using Amazon.BedrockRuntime.Model;
using Amazon.Runtime.Documents;
using Microsoft.Extensions.AI;

namespace AlvaVio.Shared.Ai;

/// <summary>
/// <see cref="IChatClient"/> implementation backed by Amazon Bedrock's <c>Converse</c> and
/// <c>ConverseStream</c> APIs.
/// </summary>
internal sealed class BedrockChatClient : IChatClient
{
    /// <summary>
    /// This instance owns the runtime client: Dispose disposes it, and GetService can hand it out
    /// to callers.
    /// </summary>
    private readonly AmazonBedrockRuntimeClient m_client;
    private readonly string m_modelId;

    /// <summary>
    /// Both arguments are required, and a null for either throws at once, so the other members
    /// never null-check these fields.
    /// </summary>
    public BedrockChatClient(AmazonBedrockRuntimeClient client, string modelId)
    {
        m_client = client ?? throw new ArgumentNullException(nameof(client));
        m_modelId = modelId ?? throw new ArgumentNullException(nameof(modelId));
    }

    /// <summary>
    /// Disposing the wrapper also disposes the runtime client passed to the constructor, so that
    /// client must not be shared with code that outlives this instance.
    /// </summary>
    public void Dispose()
    {
        m_client.Dispose();
    }

    /// <inheritdoc/>
    public async Task<ChatResponse> GetResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // The builder applies options only when they carry values, so a call with null options
        // sends just the model id, the messages and any system blocks.
        var request = BuildConverseRequest(messages, options);

        var response = await m_client
            .ConverseAsync(request, cancellationToken)
            .ConfigureAwait(false);

        // If the reply has no message content, the result is an assistant message with an empty
        // content list rather than an error.
        var contents = new List<AIContent>();
        if (response.Output?.Message?.Content is not null)
        {
            foreach (var block in response.Output.Message.Content)
            {
                // Blocks that are neither text nor tool use convert to null and are dropped here,
                // so the content list holds only the kinds ConvertFromBedrock knows.
                var content = ConvertFromBedrock(block);
                if (content is not null)
                {
                    contents.Add(content);
                }
            }
        }

        var responseMessage = new ChatMessage(ChatRole.Assistant, contents)
        {
            RawRepresentation = response
        };

        return new ChatResponse(responseMessage)
        {
            ModelId = m_modelId,
            FinishReason = MapFinishReason(response.StopReason),
            Usage = MapUsage(response.Usage),
            RawRepresentation = response
        };
    }

    /// <inheritdoc/>
    public async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Builds the same request shape as the non-streaming path, but typed for ConverseStream.
        var request = BuildConverseStreamRequest(messages, options);

        var response = await m_client
            .ConverseStreamAsync(request, cancellationToken)
            .ConfigureAwait(false);

        // Tool-call deltas arrive in pieces; accumulate per-content-block state.
        string? currentToolUseId = null;
        // The id and name are set on a tool block's start event and cleared on its stop event; a
        // non-null id means a tool call is still being gathered.
        string? currentToolName = null;
        var toolInputBuffer = new StringBuilder();

        // Events that match none of the cases below fall through the switch without producing any
        // update.
        foreach (var rawEvent in response.Stream)
        {
            // Checked once per event, so cancellation takes effect between events as well as
            // during the initial request.
            cancellationToken.ThrowIfCancellationRequested();

            switch (rawEvent)
            {
                case ContentBlockStartEvent start when start.Start?.ToolUse is not null:
                    currentToolUseId = start.Start.ToolUse.ToolUseId;
                    currentToolName = start.Start.ToolUse.Name;
                    toolInputBuffer.Clear();
                    break;

                // Text fragments are yielded as soon as they arrive, with no buffering, so callers
                // see the reply grow piece by piece.
                case ContentBlockDeltaEvent delta when delta.Delta?.Text is not null:
                    yield return new ChatResponseUpdate(ChatRole.Assistant, delta.Delta.Text)
                    {
                        ModelId = m_modelId
                    };
                    break;

                // Tool input arrives as partial JSON text; the fragments are only appended here
                // and are parsed once the block stops.
                case ContentBlockDeltaEvent delta when delta.Delta?.ToolUse?.Input is not null:
                    toolInputBuffer.Append(delta.Delta.ToolUse.Input);
                    break;

                // A stop event ends a tool call only while an id is held; a text block's stop
                // event has no id and so falls through with no output.
                case ContentBlockStopEvent when currentToolUseId is not null:
                    yield return new ChatResponseUpdate(
                        ChatRole.Assistant,
                        [new FunctionCallContent(
                            currentToolUseId,
                            currentToolName ?? string.Empty,
                            ParseArguments(toolInputBuffer.ToString()))])
                    {
                        ModelId = m_modelId
                    };
                    // All three pieces of state are reset so the next tool block starts with an
                    // empty buffer and cannot reuse this call's id or name.
                    currentToolUseId = null;
                    currentToolName = null;
                    toolInputBuffer.Clear();
                    break;

                // The final update carries only the mapped finish reason and has no text or tool
                // content.
                case MessageStopEvent stop:
                    yield return new ChatResponseUpdate
                    {
                        ModelId = m_modelId,
                        FinishReason = MapFinishReason(stop.StopReason)
                    };
                    break;
            }
        }
    }

    /// <inheritdoc/>
    public object? GetService(Type serviceType, object? serviceKey = null)
    {
        // Only unkeyed requests are answered: with any non-null service key, both checks below
        // fail and null is returned.
        ArgumentNullException.ThrowIfNull(serviceType);

        // The wrapper itself is checked first, so asking for IChatClient or this class returns
        // this instance, not the runtime client.
        if (serviceKey is null && serviceType.IsInstanceOfType(this))
        {
            return this;
        }

        if (serviceKey is null && serviceType.IsInstanceOfType(m_client))
        {
            return m_client;
        }

        return null;
    }

    /// <summary>
    /// Streaming and non-streaming requests are separate SDK types with the same fields, so this
    /// builder and the next one follow the same steps.
    /// </summary>
    private ConverseRequest BuildConverseRequest(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options)
    {
        var request = new ConverseRequest
        {
            ModelId = m_modelId,
            Messages = ConvertMessages(messages, out var systemBlocks),
            System = systemBlocks
        };

        var inferenceConfig = BuildInferenceConfig(options);
        if (inferenceConfig is not null)
        {
            request.InferenceConfig = inferenceConfig;
        }

        var toolConfig = BuildToolConfig(options);
        if (toolConfig is not null)
        {
            request.ToolConfig = toolConfig;
        }

        return request;
    }

    private ConverseStreamRequest BuildConverseStreamRequest(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options)
    {
        var request = new ConverseStreamRequest
        {
            ModelId = m_modelId,
            Messages = ConvertMessages(messages, out var systemBlocks),
            System = systemBlocks
        };

        var inferenceConfig = BuildInferenceConfig(options);
        if (inferenceConfig is not null)
        {
            request.InferenceConfig = inferenceConfig;
        }

        var toolConfig = BuildToolConfig(options);
        if (toolConfig is not null)
        {
            request.ToolConfig = toolConfig;
        }

        return request;
    }

    /// <summary>
    /// Returns null when none of the three options is set, so the request leaves InferenceConfig
    /// unset instead of sending an empty configuration; for example, only MaxOutputTokens = 500
    /// gives a configuration with MaxTokens 500 and nothing else.
    /// </summary>
    private static InferenceConfiguration? BuildInferenceConfig(ChatOptions? options)
    {
        var config = new InferenceConfiguration();
        var hasValue = false;

        if (options?.Temperature is float temperature)
        {
            config.Temperature = temperature;
            hasValue = true;
        }

        if (options?.MaxOutputTokens is int maxOutputTokens)
        {
            config.MaxTokens = maxOutputTokens;
            hasValue = true;
        }

        if (options?.TopP is float topP)
        {
            config.TopP = topP;
            hasValue = true;
        }

        return hasValue ? config : null;
    }

    /// <summary>
    /// Only AIFunction tools have a name, description and JSON schema to send; any other tool kind
    /// is skipped, and if no functions remain the result is null, just as with an empty tool list.
    /// </summary>
    private static ToolConfiguration? BuildToolConfig(ChatOptions? options)
    {
        if (options?.Tools is null || options.Tools.Count == 0)
        {
            return null;
        }

        var toolConfig = new ToolConfiguration();
        // Makes sure the list exists before items are added, whether or not the SDK type creates
        // it.
        toolConfig.Tools ??= new List<Tool>();
        foreach (var tool in options.Tools)
        {
            if (tool is not AIFunction function)
            {
                continue;
            }

            toolConfig.Tools.Add(new Tool
            {
                ToolSpec = new ToolSpecification
                {
                    Name = function.Name,
                    Description = function.Description ?? string.Empty,
                    InputSchema = new ToolInputSchema
                    {
                        Json = JsonElementToDocument(function.JsonSchema)
                    }
                }
            });
        }

        return toolConfig.Tools.Count > 0 ? toolConfig : null;
    }

    /// <summary>
    /// System messages are collected on the side rather than sent as turns; their text is kept only
    /// when it is non-empty.
    /// </summary>
    private static List<Message> ConvertMessages(
        IEnumerable<ChatMessage> messages,
        out List<SystemContentBlock> systemBlocks)
    {
        systemBlocks = new List<SystemContentBlock>();
        var bedrockMessages = new List<Message>();

        foreach (var message in messages)
        {
            if (message.Role == ChatRole.System)
            {
                var systemText = message.Text;
                if (!string.IsNullOrEmpty(systemText))
                {
                    systemBlocks.Add(new SystemContentBlock { Text = systemText });
                }
                continue;
            }

            var contentBlocks = ConvertContents(message.Contents);
            // A message whose contents all convert to nothing, such as one holding only empty
            // text, is dropped so that no turn with empty content is sent.
            if (contentBlocks.Count == 0)
            {
                continue;
            }

            // Tool messages carry function results and are sent as user turns; every role other
            // than user, tool and system is sent as assistant.
            var role = (message.Role == ChatRole.User || message.Role == ChatRole.Tool)
                ? ConversationRole.User
                : ConversationRole.Assistant;

            bedrockMessages.Add(new Message
            {
                Role = role,
                Content = contentBlocks
            });
        }

        return bedrockMessages;
    }

    /// <summary>
    /// Content kinds not matched below, and text that is null or empty, add no block.
    /// </summary>
    private static List<ContentBlock> ConvertContents(IEnumerable<AIContent> contents)
    {
        var blocks = new List<ContentBlock>();
        foreach (var content in contents)
        {
            switch (content)
            {
                case TextContent textContent when !string.IsNullOrEmpty(textContent.Text):
                    blocks.Add(new ContentBlock { Text = textContent.Text });
                    break;

                case FunctionCallContent functionCall:
                    blocks.Add(new ContentBlock
                    {
                        ToolUse = new ToolUseBlock
                        {
                            ToolUseId = functionCall.CallId,
                            Name = functionCall.Name,
                            Input = JsonElementToDocument(JsonSerializer.SerializeToElement(functionCall.Arguments))
                        }
                    });
                    break;

                case FunctionResultContent functionResult:
                    blocks.Add(new ContentBlock
                    {
                        ToolResult = new ToolResultBlock
                        {
                            ToolUseId = functionResult.CallId,
                            Content = new List<ToolResultContentBlock>
                            {
                                new() { Text = functionResult.Result?.ToString() ?? string.Empty }
                            }
                        }
                    });
                    break;
            }
        }
        return blocks;
    }

    private static AIContent? ConvertFromBedrock(ContentBlock block)
    {
        if (block.Text is not null)
        {
            return new TextContent(block.Text);
        }

        if (block.ToolUse is not null)
        {
            return new FunctionCallContent(
                block.ToolUse.ToolUseId,
                block.ToolUse.Name,
                DocumentToArguments(block.ToolUse.Input));
        }

        return null;
    }

    /// <summary>
    /// Empty or whitespace input and malformed JSON both give null arguments instead of throwing,
    /// so a call with bad input is still emitted; with System.Text.Json defaults, the values in a
    /// parsed dictionary are JsonElement instances.
    /// </summary>
    private static IDictionary<string, object?>? ParseArguments(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, object?>>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Tool input that is not a JSON object yields null arguments instead of a partial dictionary.
    /// </summary>
    private static IDictionary<string, object?>? DocumentToArguments(Document document)
    {
        if (!document.IsDictionary())
        {
            return null;
        }

        var result = new Dictionary<string, object?>();
        foreach (var entry in document.AsDictionary())
        {
            result[entry.Key] = DocumentToObject(entry.Value);
        }
        return result;
    }

    /// <summary>
    /// Converts recursively into plain .NET values, so a nested object {"a":[1,"x"]} becomes a
    /// dictionary whose "a" entry is a list holding int 1 and string "x"; kinds matched by none of
    /// the checks come back as null.
    /// </summary>
    private static object? DocumentToObject(Document document)
    {
        if (document.IsString())
        {
            return document.AsString();
        }
        if (document.IsBool())
        {
            return document.AsBool();
        }
        // Integer is checked before double so whole numbers come back as int (or long, past the
        // int range) and not as a floating value.
        if (document.IsInt())
        {
            return document.AsInt();
        }
        if (document.IsLong())
        {
            return document.AsLong();
        }
        if (document.IsDouble())
        {
            return document.AsDouble();
        }
        if (document.IsList())
        {
            return document.AsList().Select(DocumentToObject).ToList();
        }
        if (document.IsDictionary())
        {
            return document.AsDictionary().ToDictionary(p => p.Key, p => DocumentToObject(p.Value));
        }
        return null;
    }

    /// <summary>
    /// Walks the element recursively, so nested objects and arrays become nested Document
    /// dictionaries and lists of any depth.
    /// </summary>
    private static Document JsonElementToDocument(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                var dict = new Dictionary<string, Document>();
                foreach (var prop in element.EnumerateObject())
                {
                    dict[prop.Name] = JsonElementToDocument(prop.Value);
                }
                return new Document(dict);
            case JsonValueKind.Array:
                var list = new List<Document>();
                foreach (var item in element.EnumerateArray())
                {
                    list.Add(JsonElementToDocument(item));
                }
                return new Document(list);
            case JsonValueKind.String:
                return new Document(element.GetString() ?? string.Empty);
            case JsonValueKind.Number:
                // Whole numbers that fit in 64 bits become long and all other numbers become
                // double: 3 gives a long 3, while 2.5 gives a double.
                return element.TryGetInt64(out var longValue) ? new Document(longValue) : new Document(element.GetDouble());
            case JsonValueKind.True:
                return new Document(true);
            case JsonValueKind.False:
                return new Document(false);
            default:
                // Null and undefined elements map to the default Document value.
                return default;
        }
    }

    /// <summary>
    /// Only tool use, max tokens and content filtering have their own mapping; every other non-null
    /// reason is reported as Stop.
    /// </summary>
    private static ChatFinishReason? MapFinishReason(StopReason? stopReason)
    {
        if (stopReason is null)
        {
            return null;
        }
        if (stopReason == StopReason.Tool_use)
        {
            return ChatFinishReason.ToolCalls;
        }
        if (stopReason == StopReason.Max_tokens)
        {
            return ChatFinishReason.Length;
        }
        if (stopReason == StopReason.Content_filtered)
        {
            return ChatFinishReason.ContentFilter;
        }
        return ChatFinishReason.Stop;
    }

    /// <summary>
    /// Token counts are copied as they are, with no summing, so the total is whatever the service
    /// reported.
    /// </summary>
    private static UsageDetails? MapUsage(TokenUsage? usage)
    {
        if (usage is null)
        {
            return null;
        }

        return new UsageDetails
        {
            InputTokenCount = usage.InputTokens,
            OutputTokenCount = usage.OutputTokens,
            TotalTokenCount = usage.TotalTokens
        };
    }
}
