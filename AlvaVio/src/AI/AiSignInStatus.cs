namespace AlvaVio.Ai;

/// <summary>
/// Outcome of a sign-in attempt; Error explains a failure.
/// </summary>
public enum AiSignInStatus
{
   SignedIn,

   RequiresInteraction,

   Cancelled,

   Failed,

   TenantNotFound,

   Forbidden,

   ManagedByHost
}
