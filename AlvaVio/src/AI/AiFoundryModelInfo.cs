/*
 * Init-only description of a deployed model. Only DeploymentName defaults to a non-null value, and
 * Protocol defaults to OpenAI, its first member.
 */
namespace AlvaVio.Ai;

public sealed class AiFoundryModelInfo
{
   public string DeploymentName { get; init; } = string.Empty;

   public string? Format { get; init; }

   public string? ModelName { get; init; }

   public string? ModelVersion { get; init; }

   public ModelProtocol Protocol { get; init; }

   public string? Publisher { get; init; }
}
