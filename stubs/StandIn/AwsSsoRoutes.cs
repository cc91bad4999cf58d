// Stand-in for the AWS IAM Identity Center sign-in portal (a sign-in service: plain): the SSO OIDC
// device-code sign-in (client registration, device authorization, token) and the SSO portal's role
// credentials, reached through AWS_ENDPOINT_URL_SSO_OIDC and AWS_ENDPOINT_URL_SSO. It serves the one
// start URL of standin.json and grants its account/role pairs. No browser exists here, so a device
// code it issued is approved at once. Anything it did not issue or grant answers an AWS-style error.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace StandIn;

public static class AwsSsoRoutes
{
    public static void Map(WebApplication app, StandInData data)
    {
        JsonObject sso = data.AwsSso;
        var clients = new Dictionary<string, string>();
        var deviceCodes = new Dictionary<string, string>();
        // Clients, device codes and access tokens live only in memory and are never expired,
        // although the answers give them lifetimes of 90 days, 600 seconds and 28800 seconds. The
        // real service refuses each of them once its lifetime has passed.
        var tokens = new HashSet<string>();

        app.MapPost("/client/register", async (HttpContext context) =>
        {
            JsonObject body = await ChatRoutes.ReadBodyAsync(context);
            if (string.IsNullOrEmpty((string?)body["clientName"]) || (string?)body["clientType"] != "public")
            {
                return AwsError(context, 400, "InvalidClientMetadataException", "clientName is required and clientType must be public.");
            }
            string clientId = NewId(), clientSecret = NewId();
            lock (clients)
            {
                clients[clientId] = clientSecret;
            }
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return Results.Json(new JsonObject
            {
                ["clientId"] = clientId,
                ["clientSecret"] = clientSecret,
                ["clientIdIssuedAt"] = now,
                ["clientSecretExpiresAt"] = now + 90 * 24 * 3600
            });
        });

        app.MapPost("/device_authorization", async (HttpContext context) =>
        {
            JsonObject body = await ChatRoutes.ReadBodyAsync(context);
            if (!KnownClient(body))
            {
                return AwsError(context, 401, "InvalidClientException", "The client is not registered.");
            }
            if ((string?)body["startUrl"] != (string?)sso["startUrl"])
            {
                return AwsError(context, 400, "InvalidRequestException", $"The start URL '{body["startUrl"]}' is not served.");
            }
            string deviceCode = NewId(), userCode = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
            lock (deviceCodes)
            {
                deviceCodes[deviceCode] = (string)body["clientId"]!;
            }
            string verificationUri = $"{context.Request.Scheme}://{context.Request.Host}/device";
            return Results.Json(new JsonObject
            {
                ["deviceCode"] = deviceCode,
                ["userCode"] = userCode,
                ["verificationUri"] = verificationUri,
                ["verificationUriComplete"] = $"{verificationUri}?user_code={userCode}",
                ["expiresIn"] = 600,
                ["interval"] = 1
            });
        });

        app.MapPost("/token", async (HttpContext context) =>
        {
            JsonObject body = await ChatRoutes.ReadBodyAsync(context);
            if (!KnownClient(body))
            {
                return AwsError(context, 401, "InvalidClientException", "The client is not registered.");
            }
            if ((string?)body["grantType"] != "urn:ietf:params:oauth:grant-type:device_code")
            {
                return AwsError(context, 400, "UnsupportedGrantTypeException", $"The grant type '{body["grantType"]}' is not supported.");
            }
            lock (deviceCodes)
            {
                if (!deviceCodes.TryGetValue((string?)body["deviceCode"] ?? "", out string? owner) || owner != (string?)body["clientId"])
                {
                    return AwsError(context, 400, "InvalidGrantException", "The device code was not issued to this client.");
                }
                deviceCodes.Remove((string)body["deviceCode"]!);
            }
            string accessToken = NewId();
            lock (tokens)
            {
                tokens.Add(accessToken);
            }
            return Results.Json(new JsonObject { ["accessToken"] = accessToken, ["tokenType"] = "Bearer", ["expiresIn"] = 28800 });
        });

        app.MapGet("/federation/credentials", (HttpContext context) =>
        {
            lock (tokens)
            {
                if (!tokens.Contains(context.Request.Headers["x-amz-sso_bearer_token"].ToString()))
                {
                    return AwsError(context, 401, "UnauthorizedException", "Session token not found or invalid.");
                }
            }
            string? account = context.Request.Query["account_id"], role = context.Request.Query["role_name"];
            if (!sso["roles"]!.AsArray().Any(r => (string?)r!["accountId"] == account && (string?)r["roleName"] == role))
            {
                return AwsError(context, 403, "ForbiddenException", $"No access to role '{role}' in account '{account}'.");
            }
            return Results.Json(new JsonObject
            {
                ["roleCredentials"] = new JsonObject
                {
                    ["accessKeyId"] = "ASIA" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)),
                    ["secretAccessKey"] = NewId(),
                    ["sessionToken"] = NewId(),
                    ["expiration"] = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds()
                }
            });
        });

        bool KnownClient(JsonObject body)
        {
            lock (clients)
            {
                return clients.TryGetValue((string?)body["clientId"] ?? "", out string? secret) && secret == (string?)body["clientSecret"];
            }
        }
    }

    private static string NewId() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));

    private static IResult AwsError(HttpContext context, int status, string type, string message)
    {
        context.Response.Headers["x-amzn-ErrorType"] = type;
        return Results.Json(new JsonObject { ["message"] = message }, statusCode: status);
    }
}
