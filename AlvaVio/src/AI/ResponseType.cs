/*
 * Outcome of an AI request. AssignResponse sets Ok, AssignErrorResponse sets Error and
 * AssignCancelledResponse sets Cancelled.
 */
namespace AlvaVio.Ai;

public enum ResponseType
{
   Ok,
   Error,
   AuthRequired,
   Forbidden,
   Cancelled
}
