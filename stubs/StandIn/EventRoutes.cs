// Stand-in for the telemetry events server that part 002 sends its batches to: PUT /events takes a
// JSON array of events with the x-product-token header and answers 200, or 400 to anything else.
// The batches are recorded by Program.cs for GET /standin/requests.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandIn;

public static class EventRoutes
{
    public static void Map(WebApplication app)
    {
        app.MapPut("/events", async (HttpContext context) =>
        {
            JsonNode? batch;
            try
            {
                batch = await JsonNode.ParseAsync(context.Request.Body);
            }
            catch (JsonException)
            {
                batch = null;
            }
            bool valid = !string.IsNullOrEmpty(context.Request.Headers["x-product-token"])
                && batch is JsonArray events
                && events.All(e => e is JsonObject o && o["Type"] is not null && o["SubProductToken"] is not null);
            return valid ? Results.Ok() : Results.BadRequest();
        });
    }
}
