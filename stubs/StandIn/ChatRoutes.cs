// Stand-in for the model services the service calls: the Azure AI Foundry resource's OpenAI chat
// completions and Anthropic Messages routes (API key auth, deployments from standin.json), the AWS
// Bedrock runtime's Converse and ConverseStream, and the hosted provider, whose licence check
// always refuses. Every answer comes from the rule in ModelReply.cs.
using System.Text.Json.Nodes;

namespace StandIn;

public static class ChatRoutes
{
    public static void Map(WebApplication app, StandInData data)
    {
        // The api-version query parameter is neither required nor read here, unlike Azure OpenAI,
        // which rejects requests without it.
        app.MapPost("/openai/deployments/{deployment}/chat/completions", (string deployment, HttpContext context) =>
            WithDeployment(context, data, deployment, "openai", body => OpenAiAsync(context, deployment, body)));

        // max_tokens is not required here, though the Anthropic Messages API refuses requests
        // without it.
        app.MapPost("/anthropic/v1/messages", async (HttpContext context) =>
        {
            JsonObject body = await ReadBodyAsync(context);
            string model = (string?)body["model"] ?? "";
            await WithDeployment(context, data, model, "anthropic", _ => AnthropicAsync(context, model, body), body);
        });

        // Neither Bedrock route checks a request signature or any credentials, and modelId is not
        // used, whereas Bedrock requires signed requests and acts on the named model.
        app.MapPost("/model/{modelId}/converse", async (string modelId, HttpContext context) =>
            await BedrockAsync(context, await ReadBodyAsync(context), stream: false));
        app.MapPost("/model/{modelId}/converse-stream", async (string modelId, HttpContext context) =>
            await BedrockAsync(context, await ReadBodyAsync(context), stream: true));

        // The hosted provider is the vendor's licensed service: its stand-in is a licence check
        // that always refuses.
        app.MapPost("/hosted/{**rest}", () => Results.Json(
            new JsonObject { ["error"] = new JsonObject { ["code"] = "403", ["message"] = "Access Forbidden" } },
            statusCode: StatusCodes.Status403Forbidden));
    }

    private static async Task WithDeployment(HttpContext context, StandInData data, string name, string protocol, Func<JsonObject, Task> answer, JsonObject? body = null)
    {
        if (!data.Authorized(context.Request))
        {
            await Error(context, 401, "401", "Access denied due to invalid subscription key or wrong API endpoint.");
            return;
        }
        JsonObject? deployment = data.Deployment(name);
        if (deployment is null)
        {
            await Error(context, 404, "DeploymentNotFound", $"The API deployment {name} does not exist.");
            return;
        }
        if ((string?)deployment["protocol"] != protocol)
        {
            await Error(context, 400, "OperationNotSupported", $"The deployment {name} does not support this operation.");
            return;
        }
        await answer(body ?? await ReadBodyAsync(context));
    }

    private static async Task OpenAiAsync(HttpContext context, string deployment, JsonObject body)
    {
        var turns = new List<Turn>();
        var callNames = new Dictionary<string, string>();
        foreach (JsonNode? message in body["messages"]?.AsArray() ?? new JsonArray())
        {
            string role = (string?)message?["role"] ?? "user";
            foreach (JsonNode? call in message?["tool_calls"]?.AsArray() ?? new JsonArray())
            {
                callNames[(string)call!["id"]!] = (string)call["function"]!["name"]!;
            }
            string text = Reply.TextOf(message?["content"]);
            turns.Add(role == "tool"
                ? new Turn(role, text, callNames.GetValueOrDefault((string?)message!["tool_call_id"] ?? ""), true)
                : new Turn(role, text));
        }
        var tools = (body["tools"]?.AsArray() ?? new JsonArray()).Select(t => (string)t!["function"]!["name"]!).ToList();
        Reply reply = await Reply.ComputeAsync(turns, tools, context.RequestAborted);

        string finish = reply.IsToolCall ? "tool_calls" : "stop";
        JsonObject usage = new() { ["prompt_tokens"] = reply.InputWords, ["completion_tokens"] = reply.OutputWords, ["total_tokens"] = reply.InputWords + reply.OutputWords };
        string callId = "call_" + Guid.NewGuid().ToString("N");
        JsonArray ToolCalls(bool indexed)
        {
            JsonObject call = new()
            {
                ["id"] = callId,
                ["type"] = "function",
                ["function"] = new JsonObject { ["name"] = reply.ToolName, ["arguments"] = reply.Arguments?.ToJsonString() }
            };
            if (indexed)
            {
                call["index"] = 0;
            }
            return new JsonArray(call);
        }
        JsonObject Envelope(string kind, JsonArray choices) => new()
        {
            ["id"] = "chatcmpl-" + Guid.NewGuid().ToString("N"),
            ["object"] = kind,
            ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["model"] = deployment,
            ["choices"] = choices
        };

        if ((bool?)body["stream"] != true)
        {
            JsonObject message = new() { ["role"] = "assistant", ["content"] = reply.Text };
            if (reply.IsToolCall)
            {
                message["tool_calls"] = ToolCalls(false);
            }
            JsonObject completion = Envelope("chat.completion", new JsonArray(new JsonObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = finish }));
            completion["usage"] = usage;
            await context.Response.WriteAsJsonAsync(completion);
            return;
        }

        StartEvents(context);
        JsonObject Chunk(JsonObject delta, string? finishReason) =>
            Envelope("chat.completion.chunk", new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = delta, ["finish_reason"] = finishReason }));
        if (reply.IsToolCall)
        {
            await Event(context, null, Chunk(new JsonObject { ["role"] = "assistant", ["tool_calls"] = ToolCalls(true) }, null));
        }
        foreach (string piece in reply.Pieces())
        {
            await Event(context, null, Chunk(new JsonObject { ["role"] = "assistant", ["content"] = piece }, null));
        }
        await Event(context, null, Chunk(new JsonObject(), finish));
        if ((bool?)body["stream_options"]?["include_usage"] == true)
        {
            JsonObject last = Envelope("chat.completion.chunk", new JsonArray());
            last["usage"] = usage;
            await Event(context, null, last);
        }
        await context.Response.WriteAsync("data: [DONE]\n\n");
    }

    private static async Task AnthropicAsync(HttpContext context, string model, JsonObject body)
    {
        var turns = new List<Turn>();
        var callNames = new Dictionary<string, string>();
        if (body["system"] is { } system)
        {
            turns.Add(new Turn("system", Reply.TextOf(system)));
        }
        foreach (JsonNode? message in body["messages"]?.AsArray() ?? new JsonArray())
        {
            string role = (string?)message?["role"] ?? "user";
            if (message?["content"] is not JsonArray blocks)
            {
                turns.Add(new Turn(role, Reply.TextOf(message?["content"])));
                continue;
            }
            foreach (JsonNode? block in blocks)
            {
                switch ((string?)block?["type"])
                {
                    case "tool_use":
                        callNames[(string)block!["id"]!] = (string)block["name"]!;
                        turns.Add(new Turn(role, ""));
                        break;
                    case "tool_result":
                        turns.Add(new Turn(role, Reply.TextOf(block!["content"]), callNames.GetValueOrDefault((string?)block["tool_use_id"] ?? ""), true));
                        break;
                    default:
                        turns.Add(new Turn(role, (string?)block?["text"] ?? ""));
                        break;
                }
            }
        }
        var tools = (body["tools"]?.AsArray() ?? new JsonArray()).Select(t => (string)t!["name"]!).ToList();
        Reply reply = await Reply.ComputeAsync(turns, tools, context.RequestAborted);

        string id = "msg_" + Guid.NewGuid().ToString("N");
        string toolId = "toolu_" + Guid.NewGuid().ToString("N");
        string stop = reply.IsToolCall ? "tool_use" : "end_turn";
        if ((bool?)body["stream"] != true)
        {
            JsonObject content = reply.IsToolCall
                ? new JsonObject { ["type"] = "tool_use", ["id"] = toolId, ["name"] = reply.ToolName, ["input"] = reply.Arguments }
                : new JsonObject { ["type"] = "text", ["text"] = reply.Text };
            await context.Response.WriteAsJsonAsync(new JsonObject
            {
                ["id"] = id, ["type"] = "message", ["role"] = "assistant", ["model"] = model,
                ["content"] = new JsonArray(content),
                ["stop_reason"] = stop,
                ["usage"] = new JsonObject { ["input_tokens"] = reply.InputWords, ["output_tokens"] = reply.OutputWords }
            });
            return;
        }

        StartEvents(context);
        await Event(context, "message_start", new JsonObject
        {
            ["type"] = "message_start",
            ["message"] = new JsonObject
            {
                ["id"] = id, ["type"] = "message", ["role"] = "assistant", ["model"] = model, ["content"] = new JsonArray(),
                ["usage"] = new JsonObject { ["input_tokens"] = reply.InputWords, ["output_tokens"] = 0 }
            }
        });
        JsonObject start = reply.IsToolCall
            ? new JsonObject { ["type"] = "tool_use", ["id"] = toolId, ["name"] = reply.ToolName, ["input"] = new JsonObject() }
            : new JsonObject { ["type"] = "text", ["text"] = "" };
        await Event(context, "content_block_start", new JsonObject { ["type"] = "content_block_start", ["index"] = 0, ["content_block"] = start });
        IEnumerable<JsonObject> deltas = reply.IsToolCall
            ? new[] { new JsonObject { ["type"] = "input_json_delta", ["partial_json"] = reply.Arguments!.ToJsonString() } }
            : reply.Pieces().Select(p => new JsonObject { ["type"] = "text_delta", ["text"] = p });
        foreach (JsonObject delta in deltas)
        {
            await Event(context, "content_block_delta", new JsonObject { ["type"] = "content_block_delta", ["index"] = 0, ["delta"] = delta });
        }
        await Event(context, "content_block_stop", new JsonObject { ["type"] = "content_block_stop", ["index"] = 0 });
        await Event(context, "message_delta", new JsonObject
        {
            ["type"] = "message_delta",
            ["delta"] = new JsonObject { ["stop_reason"] = stop },
            ["usage"] = new JsonObject { ["output_tokens"] = reply.OutputWords }
        });
        await Event(context, "message_stop", new JsonObject { ["type"] = "message_stop" });
    }

    private static async Task BedrockAsync(HttpContext context, JsonObject body, bool stream)
    {
        var turns = new List<Turn>();
        var callNames = new Dictionary<string, string>();
        foreach (JsonNode? system in body["system"]?.AsArray() ?? new JsonArray())
        {
            turns.Add(new Turn("system", (string?)system?["text"] ?? ""));
        }
        foreach (JsonNode? message in body["messages"]?.AsArray() ?? new JsonArray())
        {
            string role = (string?)message?["role"] ?? "user";
            foreach (JsonNode? block in message?["content"]?.AsArray() ?? new JsonArray())
            {
                if (block?["toolUse"] is { } toolUse)
                {
                    callNames[(string)toolUse["toolUseId"]!] = (string)toolUse["name"]!;
                    turns.Add(new Turn(role, ""));
                }
                else if (block?["toolResult"] is { } toolResult)
                {
                    turns.Add(new Turn(role, Reply.TextOf(toolResult["content"]), callNames.GetValueOrDefault((string?)toolResult["toolUseId"] ?? ""), true));
                }
                else
                {
                    turns.Add(new Turn(role, (string?)block?["text"] ?? ""));
                }
            }
        }
        var tools = (body["toolConfig"]?["tools"]?.AsArray() ?? new JsonArray()).Select(t => (string)t!["toolSpec"]!["name"]!).ToList();
        Reply reply = await Reply.ComputeAsync(turns, tools, context.RequestAborted);

        string toolId = "tooluse_" + Guid.NewGuid().ToString("N");
        string stop = reply.IsToolCall ? "tool_use" : "end_turn";
        JsonObject usage = new() { ["inputTokens"] = reply.InputWords, ["outputTokens"] = reply.OutputWords, ["totalTokens"] = reply.InputWords + reply.OutputWords };
        if (!stream)
        {
            JsonObject content = reply.IsToolCall
                ? new JsonObject { ["toolUse"] = new JsonObject { ["toolUseId"] = toolId, ["name"] = reply.ToolName, ["input"] = reply.Arguments } }
                : new JsonObject { ["text"] = reply.Text };
            // The reply has no metrics block with latencyMs, which Bedrock's Converse response
            // includes.
            await context.Response.WriteAsJsonAsync(new JsonObject
            {
                ["output"] = new JsonObject { ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = new JsonArray(content) } },
                ["stopReason"] = stop,
                ["usage"] = usage
            });
            return;
        }

        // Events are written as newline-delimited JSON, whereas Bedrock's ConverseStream frames
        // them in the binary AWS event-stream encoding.
        context.Response.ContentType = "application/x-ndjson";
        var events = new List<JsonObject> { new() { ["messageStart"] = new JsonObject { ["role"] = "assistant" } } };
        if (reply.IsToolCall)
        {
            events.Add(new() { ["contentBlockStart"] = new JsonObject { ["contentBlockIndex"] = 0, ["start"] = new JsonObject { ["toolUse"] = new JsonObject { ["toolUseId"] = toolId, ["name"] = reply.ToolName } } } });
            events.Add(new() { ["contentBlockDelta"] = new JsonObject { ["contentBlockIndex"] = 0, ["delta"] = new JsonObject { ["toolUse"] = new JsonObject { ["input"] = reply.Arguments!.ToJsonString() } } } });
        }
        events.AddRange(reply.Pieces().Select(p => new JsonObject { ["contentBlockDelta"] = new JsonObject { ["contentBlockIndex"] = 0, ["delta"] = new JsonObject { ["text"] = p } } }));
        events.Add(new() { ["contentBlockStop"] = new JsonObject { ["contentBlockIndex"] = 0 } });
        events.Add(new() { ["messageStop"] = new JsonObject { ["stopReason"] = stop } });
        events.Add(new() { ["metadata"] = new JsonObject { ["usage"] = usage } });
        foreach (JsonObject item in events)
        {
            await context.Response.WriteAsync(item.ToJsonString() + "\n");
            await context.Response.Body.FlushAsync();
        }
    }

    internal static async Task<JsonObject> ReadBodyAsync(HttpContext context)
    {
        context.Request.Body.Position = 0;
        return (await JsonNode.ParseAsync(context.Request.Body))?.AsObject() ?? new JsonObject();
    }

    private static void StartEvents(HttpContext context)
    {
        context.Response.ContentType = "text/event-stream";
        context.Response.Headers.CacheControl = "no-cache";
    }

    private static async Task Event(HttpContext context, string? name, JsonNode data)
    {
        await context.Response.WriteAsync((name is null ? "" : $"event: {name}\n") + $"data: {data.ToJsonString()}\n\n");
        await context.Response.Body.FlushAsync();
    }

    public static Task Error(HttpContext context, int status, string code, string message)
    {
        context.Response.StatusCode = status;
        return context.Response.WriteAsJsonAsync(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } });
    }
}
