namespace AlvaVio.Ai;

/// <summary>
/// Result of a sign-in attempt; Account and Error are optional and may both be null.
/// </summary>
public sealed class AiSignInResult
{
   public string? Account { get; init; }

   public string? Error { get; init; }

   public AiSignInStatus Status { get; init; }
}
