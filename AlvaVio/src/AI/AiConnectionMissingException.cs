/*
 * Sealed exception that takes no arguments and always carries a fixed message asking the caller to
 * set up a connection first.
 */
using System;

namespace AlvaVio.Ai;

public sealed class AiConnectionMissingException : Exception
{
   public AiConnectionMissingException() : base("No connection is configured. Call connection first.")
   {
   }
}
