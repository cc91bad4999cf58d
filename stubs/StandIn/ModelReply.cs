// Stand-in for the model behind every chat protocol (Foundry OpenAI and Anthropic, Bedrock): no
// model, no canned answers. Each reply is computed from the request by one rule: a last user text
// "call <tool> <json>" naming an offered tool answers one call to that tool; a last tool result
// answers "<tool> returned: <result>"; anything else answers "echo: <text>". A last user text
// "wait <seconds> ..." first waits that long. Usage counts are word counts.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace StandIn;

/// <summary>One message of a conversation, in the protocol-neutral shape the rule reads.</summary>
public sealed record Turn(string Role, string Text, string? ToolName = null, bool IsToolResult = false);

/// <summary>The computed answer: text, or one tool call with its JSON arguments.</summary>
public sealed record Reply(string? Text, string? ToolName, JsonObject? Arguments, int InputWords, int OutputWords)
{
    public bool IsToolCall => ToolName != null;

    /// <summary>The answer's text in word-sized pieces, each but the first with its leading space.</summary>
    public IEnumerable<string> Pieces() => Regex.Matches(Text ?? "", @"\s*\S+").Select(m => m.Value);

    public static async Task<Reply> ComputeAsync(IReadOnlyList<Turn> turns, IReadOnlyCollection<string> tools, CancellationToken cancellationToken)
    {
        int inputWords = turns.Sum(t => Words(t.Text));
        Turn? last = turns.LastOrDefault(t => t.Role != "system");
        if (last is { IsToolResult: true })
        {
            return TextReply($"{last.ToolName} returned: {last.Text}", inputWords);
        }

        string text = last?.Text ?? "";
        Match wait = Regex.Match(text, @"^\s*wait\s+(\d+(?:\.\d+)?)");
        if (wait.Success)
        {
            await Task.Delay(TimeSpan.FromSeconds(double.Parse(wait.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)), cancellationToken);
        }

        Match call = Regex.Match(text, @"^\s*call\s+(\S+)\s*(.*)$", RegexOptions.Singleline);
        if (call.Success && tools.Contains(call.Groups[1].Value))
        {
            string json = call.Groups[2].Value.Trim();
            JsonObject arguments = json.Length == 0 ? new JsonObject() : JsonNode.Parse(json)!.AsObject();
            return new Reply(null, call.Groups[1].Value, arguments, inputWords, Words(json) + 1);
        }
        return TextReply("echo: " + text, inputWords);
    }

    private static Reply TextReply(string text, int inputWords) => new(text, null, null, inputWords, Words(text));

    private static int Words(string? text) => string.IsNullOrWhiteSpace(text) ? 0 : Regex.Matches(text, @"\S+").Count;

    /// <summary>The text of a content value that is either a string or an array of text parts.</summary>
    public static string TextOf(JsonNode? content) => content switch
    {
        JsonArray parts => string.Concat(parts.Select(p => p is JsonObject o ? (string?)o["text"] ?? TextOf(o["content"]) : (string?)p)),
        JsonValue value => value.ToString(),
        _ => ""
    };
}
