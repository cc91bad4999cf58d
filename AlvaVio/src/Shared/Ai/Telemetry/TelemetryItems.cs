/*
 * String constants that name the telemetry items for plain and streamed question processing.
 */
namespace AlvaVio.Shared.Ai.Telemetry;

internal static class TelemetryItems
{
   internal const string PROCESS_QUESTION = "PROCESS_QUESTION";

   internal const string PROCESS_QUESTION_STREAM = "PROCESS_QUESTION_STREAM";
}
