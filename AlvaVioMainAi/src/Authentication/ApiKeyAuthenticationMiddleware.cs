/*
 * Requires a shared API key on every request except health checks. The expected key is read once
 * from the "ApiKey" configuration value when the middleware is constructed, and construction fails
 * if it is absent. Each request must carry an X-Api-Key header that matches exactly, or the
 * pipeline stops with a 401 JSON error.
 */
namespace AlvaVio.Main.Ai.Authentication;

internal sealed class ApiKeyAuthenticationMiddleware
{
    private const string ApiKeyHeaderName = "X-Api-Key";

    private readonly RequestDelegate m_next;
    private readonly string m_expectedApiKey;

    public ApiKeyAuthenticationMiddleware(RequestDelegate next, IConfiguration configuration)
    {
        m_next = next;
        m_expectedApiKey = configuration["ApiKey"]
            ?? throw new InvalidOperationException("ApiKey is not configured. The hosting application must provide an API key.");
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // Segment matching lets "/api/agent/health" and its sub-paths through regardless of case,
        // but not "/api/agent/healthz".
        if (context.Request.Path.StartsWithSegments("/api/agent/health", StringComparison.OrdinalIgnoreCase))
        {
            await m_next(context);
            return;
        }

        if (!context.Request.Headers.TryGetValue(ApiKeyHeaderName, out var headerValues) ||
            string.IsNullOrWhiteSpace(headerValues))
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            await context.Response.WriteAsJsonAsync(new { Error = "[AUTH] API key is required. Provide it via the X-Api-Key header." });
            return;
        }

        // The comparison is ordinal and case-sensitive. If the header is sent several times, its
        // values are joined with commas and so never match.
        if (!string.Equals(headerValues, m_expectedApiKey, StringComparison.Ordinal))
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            await context.Response.WriteAsJsonAsync(new { Error = "[AUTH] Invalid API key." });
            return;
        }

        await m_next(context);
    }
}
