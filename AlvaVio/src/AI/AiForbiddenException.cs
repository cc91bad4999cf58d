/*
 * Sealed exception for denied AI access, with a message and an optional inner exception.
 */
using System;

namespace AlvaVio.Ai;

public sealed class AiForbiddenException : Exception
{
   public AiForbiddenException(string message, Exception? inner = null)
      : base(message, inner)
   {
   }
}
