// Stand-in for the AWSSDK.BedrockRuntime package (not served by the package registry here):
// the Converse request, response, content and stream-event types that BedrockChatClient uses,
// with only the members it uses. Document and ConstantClass come from the real AWSSDK.Core.
using Amazon.Runtime;
using Amazon.Runtime.Documents;

namespace Amazon.BedrockRuntime
{
    public sealed class ConversationRole : ConstantClass
    {
        public static readonly ConversationRole User = new("user");
        public static readonly ConversationRole Assistant = new("assistant");

        public ConversationRole(string value) : base(value) { }

        public static implicit operator ConversationRole(string value) => FindValue<ConversationRole>(value);
    }

    /// <summary>
    /// Lacks Guardrail_intervened, a stop reason that the real StopReason defines.
    /// </summary>
    public sealed class StopReason : ConstantClass
    {
        public static readonly StopReason End_turn = new("end_turn");
        public static readonly StopReason Tool_use = new("tool_use");
        public static readonly StopReason Max_tokens = new("max_tokens");
        public static readonly StopReason Stop_sequence = new("stop_sequence");
        public static readonly StopReason Content_filtered = new("content_filtered");

        public StopReason(string value) : base(value) { }

        public static implicit operator StopReason(string value) => FindValue<StopReason>(value);
    }
}

namespace Amazon.BedrockRuntime.Model
{
    public class ConverseRequest
    {
        public string ModelId { get; set; } = "";
        public List<Message> Messages { get; set; } = new();
        public List<SystemContentBlock> System { get; set; } = new();
        public InferenceConfiguration? InferenceConfig { get; set; }
        public ToolConfiguration? ToolConfig { get; set; }
    }

    /// <summary>
    /// Derives from ConverseRequest here, so SendAsync and WriteRequest serve both calls; in the
    /// real SDK the two request types are separate classes that share no base besides the service
    /// request type.
    /// </summary>
    public class ConverseStreamRequest : ConverseRequest { }

    public class ConverseResponse
    {
        public ConverseOutput? Output { get; set; }
        public StopReason? StopReason { get; set; }
        public TokenUsage? Usage { get; set; }
    }

    public class ConverseOutput
    {
        public Message? Message { get; set; }
    }

    /// <summary>
    /// The real Stream is a ConverseStreamOutput event stream of typed events; here it is a plain
    /// sequence of objects that callers must test by type.
    /// </summary>
    public class ConverseStreamResponse
    {
        /// <summary>The events of the answer, read from the HTTP body as they are enumerated.</summary>
        public IEnumerable<object> Stream { get; set; } = Array.Empty<object>();
    }

    public class Message
    {
        /// <summary>
        /// Defaults to User here; in the real model an unset Role is null.
        /// </summary>
        public ConversationRole Role { get; set; } = ConversationRole.User;
        public List<ContentBlock> Content { get; set; } = new();
    }

    public class SystemContentBlock
    {
        public string? Text { get; set; }
    }

    public class ContentBlock
    {
        public string? Text { get; set; }
        public ToolUseBlock? ToolUse { get; set; }
        public ToolResultBlock? ToolResult { get; set; }
    }

    public class ToolUseBlock
    {
        public string ToolUseId { get; set; } = "";
        public string Name { get; set; } = "";
        public Document Input { get; set; }
    }

    public class ToolResultBlock
    {
        public string ToolUseId { get; set; } = "";
        public List<ToolResultContentBlock> Content { get; set; } = new();
    }

    public class ToolResultContentBlock
    {
        public string? Text { get; set; }
    }

    public class InferenceConfiguration
    {
        public float? Temperature { get; set; }
        public int? MaxTokens { get; set; }
        public float? TopP { get; set; }
    }

    public class ToolConfiguration
    {
        public List<Tool>? Tools { get; set; }
    }

    public class Tool
    {
        public ToolSpecification? ToolSpec { get; set; }
    }

    public class ToolSpecification
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public ToolInputSchema? InputSchema { get; set; }
    }

    public class ToolInputSchema
    {
        public Document Json { get; set; }
    }

    public class TokenUsage
    {
        public int? InputTokens { get; set; }
        public int? OutputTokens { get; set; }
        public int? TotalTokens { get; set; }
    }

    public class ContentBlockStartEvent
    {
        public ContentBlockStart? Start { get; set; }
    }

    public class ContentBlockStart
    {
        public ToolUseBlockStart? ToolUse { get; set; }
    }

    public class ToolUseBlockStart
    {
        public string ToolUseId { get; set; } = "";
        public string Name { get; set; } = "";
    }

    public class ContentBlockDeltaEvent
    {
        public ContentBlockDelta? Delta { get; set; }
    }

    public class ContentBlockDelta
    {
        public string? Text { get; set; }
        public ToolUseBlockDelta? ToolUse { get; set; }
    }

    public class ToolUseBlockDelta
    {
        public string? Input { get; set; }
    }

    public class ContentBlockStopEvent { }

    public class MessageStopEvent
    {
        public StopReason? StopReason { get; set; }
    }
}
