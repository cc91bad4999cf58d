/*
 * Wraps an AIFunction so the model sees caller-supplied input and/or output schemas, while name,
 * description and serializer options come from the inner function. With an input schema, the
 * model's arguments follow that schema rather than the inner one. InvokeCoreAsync therefore
 * serializes them into one JSON string and passes it as the content argument the inner function
 * expects. Without one, arguments go through untouched.
 */
using Microsoft.Extensions.AI;
using System.Text.Json;

namespace AlvaVio.Main.Ai;

/// <summary>
/// Wraps an existing AIFunction and replaces its JSON schema properties
/// while preserving the underlying InvokeCoreAsync behavior.
/// </summary>
internal sealed class SchemaOverrideAIFunction : AIFunction
{
    private readonly AIFunction m_inner;
    private readonly JsonElement? m_inputSchema;
    private readonly JsonElement? m_outputSchema;

    public SchemaOverrideAIFunction(AIFunction inner, JsonElement? inputSchema, JsonElement? outputSchema)
    {
        m_inner = inner;
        m_inputSchema = inputSchema;
        m_outputSchema = outputSchema;
    }

    public override string Name => m_inner.Name;
    public override string Description => m_inner.Description;
    /// <summary>
    /// A null override falls back to the inner function's schema; the return schema at the next
    /// line works the same way.
    /// </summary>
    public override JsonElement JsonSchema => m_inputSchema ?? m_inner.JsonSchema;
    public override JsonElement? ReturnJsonSchema => m_outputSchema ?? m_inner.ReturnJsonSchema;
    public override JsonSerializerOptions JsonSerializerOptions => m_inner.JsonSerializerOptions;

    protected override ValueTask<object?> InvokeCoreAsync(AIFunctionArguments arguments, CancellationToken cancellationToken)
    {
        if (m_inputSchema is not null)
        {
            // Uses the inner function's serializer options; for example, arguments city=Oslo and
            // days=3 become content holding {"city":"Oslo","days":3}.
            string jsonString = JsonSerializer.Serialize(arguments.ToDictionary(kvp => kvp.Key, kvp => kvp.Value), JsonSerializerOptions);
            var newArguments = new AIFunctionArguments()
            {
                ["content"] = jsonString
            };
            return m_inner.InvokeAsync(newArguments, cancellationToken);
        }
        else
        {
            return m_inner.InvokeAsync(arguments, cancellationToken);
        }

    }
}
