/*
 * Sealed exception with a message and an optional inner exception, so callers can catch
 * sign-in-required failures by type.
 */
using System;

namespace AlvaVio.Ai;

public sealed class AiAuthRequiredException : Exception
{
   public AiAuthRequiredException(string message, Exception? inner = null)
      : base(message, inner)
   {
   }
}
