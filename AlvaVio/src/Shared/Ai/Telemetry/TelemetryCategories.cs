/*
 * String constants that name the telemetry categories for chat, function calls and tool
 * registration.
 */
namespace AlvaVio.Shared.Ai.Telemetry;

internal static class TelemetryCategories
{
   internal const string CHAT = "CHAT";

   internal const string FUNCTION_CALL = "FUNCTION_CALL";

   internal const string TOOL_REGISTRATION = "TOOL_REGISTRATION";
}
