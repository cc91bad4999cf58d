namespace AlvaVio.Ai;

/// <summary>
/// Wire protocol of a model deployment.
/// </summary>
public enum ModelProtocol
{
   OpenAI,

   Anthropic,

   Unsupported
}
