/*
 * Sorts an auth failure into none, sign-in required or forbidden; None is the default value.
 */
namespace AlvaVio.Shared.Ai;

internal enum AiAuthErrorKind
{
   None,

   AuthRequired,

   Forbidden
}
