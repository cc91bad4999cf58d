// Stand-in for the AWSSDK.BedrockRuntime package (not served by the package registry here):
// the Bedrock runtime client with ConverseAsync and ConverseStreamAsync. It POSTs the request as
// JSON to {endpoint}/model/{modelId}/converse (or /converse-stream, read as one JSON event a line).
// {endpoint} is AWS_ENDPOINT_URL_BEDROCK_RUNTIME when set, else the region's Bedrock runtime host.
// Requests are not signed; a non-2xx answer throws the real AmazonServiceException.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Amazon.BedrockRuntime.Model;
using Amazon.Runtime;
using Amazon.Runtime.Credentials;
using Amazon.Runtime.Documents;

namespace Amazon.BedrockRuntime
{
    public class AmazonBedrockRuntimeClient : IDisposable
    {
        private readonly HttpClient m_http = new();
        private readonly AWSCredentials? m_credentials;
        private readonly RegionEndpoint m_region;

        public AmazonBedrockRuntimeClient(AWSCredentials credentials, RegionEndpoint region)
        {
            m_credentials = credentials;
            m_region = region;
        }

        public AmazonBedrockRuntimeClient(RegionEndpoint region)
        {
            m_region = region;
        }

        public void Dispose() => m_http.Dispose();

        public async Task<ConverseResponse> ConverseAsync(ConverseRequest request, CancellationToken cancellationToken = default)
        {
            using var response = await SendAsync(request, "converse", cancellationToken).ConfigureAwait(false);
            var json = JsonNode.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false))!;
            var message = json["output"]?["message"];
            return new ConverseResponse
            {
                Output = new ConverseOutput { Message = message is null ? null : ReadMessage(message) },
                StopReason = (string?)json["stopReason"] is { } stop ? new StopReason(stop) : null,
                Usage = json["usage"] is { } usage ? new TokenUsage
                {
                    InputTokens = (int?)usage["inputTokens"],
                    OutputTokens = (int?)usage["outputTokens"],
                    TotalTokens = (int?)usage["totalTokens"]
                } : null
            };
        }

        public async Task<ConverseStreamResponse> ConverseStreamAsync(ConverseStreamRequest request, CancellationToken cancellationToken = default)
        {
            var response = await SendAsync(request, "converse-stream", cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            return new ConverseStreamResponse { Stream = ReadEvents(response, body) };
        }

        private static IEnumerable<object> ReadEvents(HttpResponseMessage response, Stream body)
        {
            using (response)
            using (var reader = new StreamReader(body))
            {
                string? line;
                // Only contentBlockStart, contentBlockDelta, contentBlockStop and messageStop
                // lines become events; lines of any other kind, such as messageStart and metadata
                // with its token usage, are skipped here, while the real SDK also yields them as
                // events of their own.
                while ((line = reader.ReadLine()) != null)
                {
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }
                    var json = JsonNode.Parse(line)!;
                    if (json["contentBlockStart"] is { } start)
                    {
                        var toolUse = start["start"]?["toolUse"];
                        yield return new ContentBlockStartEvent
                        {
                            Start = new ContentBlockStart
                            {
                                ToolUse = toolUse is null ? null : new ToolUseBlockStart { ToolUseId = (string)toolUse["toolUseId"]!, Name = (string)toolUse["name"]! }
                            }
                        };
                    }
                    else if (json["contentBlockDelta"] is { } delta)
                    {
                        var input = delta["delta"]?["toolUse"]?["input"];
                        yield return new ContentBlockDeltaEvent
                        {
                            Delta = new ContentBlockDelta
                            {
                                Text = (string?)delta["delta"]?["text"],
                                ToolUse = input is null ? null : new ToolUseBlockDelta { Input = (string?)input }
                            }
                        };
                    }
                    else if (json["contentBlockStop"] is not null)
                    {
                        yield return new ContentBlockStopEvent();
                    }
                    else if (json["messageStop"] is { } stop)
                    {
                        yield return new MessageStopEvent { StopReason = new StopReason((string)stop["stopReason"]!) };
                    }
                }
            }
        }

        private async Task<HttpResponseMessage> SendAsync(ConverseRequest request, string action, CancellationToken cancellationToken)
        {
            // Resolving the credentials fails the call as the real client does when none can be found.
            var credentials = m_credentials ?? DefaultAWSCredentialsIdentityResolver.GetCredentials();
            await credentials.GetCredentialsAsync().ConfigureAwait(false);

            var endpoint = Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL_BEDROCK_RUNTIME");
            if (string.IsNullOrEmpty(endpoint))
            {
                endpoint = $"https://bedrock-runtime.{m_region.SystemName}.amazonaws.com";
            }
            var uri = $"{endpoint.TrimEnd('/')}/model/{Uri.EscapeDataString(request.ModelId)}/{action}";
            using var message = new HttpRequestMessage(HttpMethod.Post, uri)
            {
                Content = new StringContent(WriteRequest(request).ToJsonString(), Encoding.UTF8, "application/json")
            };
            // The request is sent once: the real client retries throttled and server-error answers
            // under its retry policy, and this stub does not.
            var response = await m_http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return response;
            }

            using (response)
            {
                var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                string? errorMessage = null;
                try
                {
                    errorMessage = (string?)JsonNode.Parse(text)?["message"];
                }
                catch (System.Text.Json.JsonException)
                {
                }
                var errorCode = response.Headers.TryGetValues("x-amzn-ErrorType", out var values)
                    ? values.First().Split(':')[0]
                    : response.StatusCode.ToString();
                var requestId = response.Headers.TryGetValues("x-amzn-RequestId", out var ids) ? ids.First() : "";
                // Every error comes out as the base AmazonServiceException; the real client throws
                // the service's own subclasses, such as ValidationException or
                // ThrottlingException, so only catch blocks for the base type behave the same
                // here.
                throw new AmazonServiceException(errorMessage ?? text, null,
                    (int)response.StatusCode >= 500 ? ErrorType.Receiver : ErrorType.Sender,
                    errorCode, requestId, response.StatusCode);
            }
        }

        private static JsonObject WriteRequest(ConverseRequest request)
        {
            var json = new JsonObject
            {
                ["messages"] = new JsonArray(request.Messages.Select(m => (JsonNode)new JsonObject
                {
                    ["role"] = m.Role.Value,
                    ["content"] = new JsonArray(m.Content.Select(WriteContent).ToArray())
                }).ToArray()),
                ["system"] = new JsonArray(request.System.Select(s => (JsonNode)new JsonObject { ["text"] = s.Text }).ToArray())
            };
            if (request.InferenceConfig is { } inference)
            {
                var config = new JsonObject();
                if (inference.MaxTokens is { } maxTokens) config["maxTokens"] = maxTokens;
                if (inference.Temperature is { } temperature) config["temperature"] = temperature;
                if (inference.TopP is { } topP) config["topP"] = topP;
                json["inferenceConfig"] = config;
            }
            if (request.ToolConfig?.Tools is { } tools)
            {
                json["toolConfig"] = new JsonObject
                {
                    ["tools"] = new JsonArray(tools.Select(t => (JsonNode)new JsonObject
                    {
                        ["toolSpec"] = new JsonObject
                        {
                            ["name"] = t.ToolSpec?.Name,
                            ["description"] = t.ToolSpec?.Description,
                            ["inputSchema"] = new JsonObject { ["json"] = ToJson(t.ToolSpec?.InputSchema?.Json ?? default) }
                        }
                    }).ToArray())
                };
            }
            return json;
        }

        private static JsonNode WriteContent(ContentBlock block)
        {
            if (block.ToolUse is { } toolUse)
            {
                return new JsonObject { ["toolUse"] = new JsonObject { ["toolUseId"] = toolUse.ToolUseId, ["name"] = toolUse.Name, ["input"] = ToJson(toolUse.Input) } };
            }
            if (block.ToolResult is { } toolResult)
            {
                return new JsonObject
                {
                    ["toolResult"] = new JsonObject
                    {
                        ["toolUseId"] = toolResult.ToolUseId,
                        ["content"] = new JsonArray(toolResult.Content.Select(c => (JsonNode)new JsonObject { ["text"] = c.Text }).ToArray())
                    }
                };
            }
            return new JsonObject { ["text"] = block.Text };
        }

        /// <summary>
        /// A message without a role reads as assistant here; the real unmarshaller leaves Role
        /// unset.
        /// </summary>
        private static Message ReadMessage(JsonNode message) => new Message
        {
            Role = new ConversationRole((string?)message["role"] ?? "assistant"),
            Content = message["content"]!.AsArray().Select(c => new ContentBlock
            {
                Text = (string?)c!["text"],
                ToolUse = c["toolUse"] is { } toolUse ? new ToolUseBlock
                {
                    ToolUseId = (string)toolUse["toolUseId"]!,
                    Name = (string)toolUse["name"]!,
                    Input = ToDocument(toolUse["input"])
                } : null
            }).ToList()
        };

        private static JsonNode? ToJson(Document document) => document.Type switch
        {
            DocumentType.Dictionary => new JsonObject(document.AsDictionary().Select(p => KeyValuePair.Create(p.Key, ToJson(p.Value)))),
            DocumentType.List => new JsonArray(document.AsList().Select(ToJson).ToArray()),
            DocumentType.String => document.AsString(),
            DocumentType.Bool => document.AsBool(),
            DocumentType.Int => document.AsInt(),
            DocumentType.Long => document.AsLong(),
            DocumentType.Double => document.AsDouble(),
            _ => null
        };

        private static Document ToDocument(JsonNode? node) => node switch
        {
            JsonObject obj => new Document(obj.ToDictionary(p => p.Key, p => ToDocument(p.Value))),
            JsonArray array => new Document(array.Select(ToDocument).ToList()),
            JsonValue value when value.TryGetValue(out bool b) => new Document(b),
            JsonValue value when value.TryGetValue(out string? s) => new Document(s),
            JsonValue value when value.TryGetValue(out int i) => new Document(i),
            JsonValue value when value.TryGetValue(out long l) => new Document(l),
            JsonValue value when value.TryGetValue(out double d) => new Document(d),
            _ => default
        };
    }
}
