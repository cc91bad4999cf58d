// Stand-in for Microsoft Entra sign-in (a sign-in service: plain), Azure Resource Manager and the
// Foundry project's data plane. It is reached over TLS on 127.0.0.1:443 through the names that
// stubs/tls-setup.sh puts in /etc/hosts. Entra issues tokens for the one app registration of
// standin.json (client secret, or any client assertion for that client); ARM lists the
// subscriptions, Foundry resources and projects of standin.json to holders of those tokens; the
// project lists the deployments of standin.json.
using System.Text.Json.Nodes;

namespace StandIn;

public static class AzureRoutes
{
    public static void Map(WebApplication app, StandInData data)
    {
        JsonObject entra = data.Entra;
        string tenant = (string)entra["tenantId"]!;

        // Instance discovery answers 404 in this stub, whereas Entra answers it with JSON metadata
        // for the sign-in authority.
        app.MapGet("/common/discovery/instance", () => Results.NotFound());

        // The discovery document here carries only the issuer and two endpoints, while Entra's
        // also lists the signing keys, supported values and more.
        app.MapGet("/{tenantId}/v2.0/.well-known/openid-configuration", (string tenantId, HttpContext context) => tenantId == tenant
            ? Results.Json(new JsonObject
            {
                ["issuer"] = $"https://login.microsoftonline.com/{tenant}/v2.0",
                ["authorization_endpoint"] = $"https://login.microsoftonline.com/{tenant}/oauth2/v2.0/authorize",
                ["token_endpoint"] = $"https://login.microsoftonline.com/{tenant}/oauth2/v2.0/token"
            })
            : EntraError(400, "invalid_tenant", $"AADSTS90002: Tenant '{tenantId}' not found."));

        app.MapPost("/{tenantId}/oauth2/v2.0/token", async (string tenantId, HttpContext context) =>
        {
            IFormCollection form = await context.Request.ReadFormAsync();
            if (tenantId != tenant)
            {
                return EntraError(400, "invalid_request", $"AADSTS90002: Tenant '{tenantId}' not found. Check to make sure you have the correct tenant ID.");
            }
            if (form["grant_type"] != "client_credentials")
            {
                return EntraError(400, "unsupported_grant_type", "AADSTS70003: The app requested an unsupported grant type.");
            }
            if (form["client_id"] != (string)entra["clientId"]!)
            {
                return EntraError(400, "unauthorized_client", $"AADSTS700016: Application with identifier '{form["client_id"]}' was not found in the directory '{tenantId}'.");
            }
            // Any non-empty client_assertion passes, without the check of its signature and claims
            // that Entra makes, and the scope field is never read, though Entra's v2.0 token
            // endpoint requires it.
            if (form.ContainsKey("client_secret") ? form["client_secret"] != (string)entra["clientSecret"]! : string.IsNullOrEmpty(form["client_assertion"]))
            {
                return EntraError(401, "invalid_client", $"AADSTS7000215: Invalid client secret provided. Ensure the secret being sent in the request is the client secret value, not the client secret ID, for a secret added to app '{form["client_id"]}'.");
            }
            return Results.Json(new JsonObject { ["token_type"] = "Bearer", ["expires_in"] = 3599, ["ext_expires_in"] = 3599, ["access_token"] = data.IssueToken() });
        });

        // No api-version query parameter is required or read, unlike ARM, which refuses requests
        // without one.
        app.MapGet("/subscriptions/{**path}", (string? path, HttpContext context) =>
        {
            if (!data.HasIssuedToken(context.Request))
            {
                return ArmError(401, "InvalidAuthenticationToken", "The access token is invalid.");
            }
            string[] parts = (path ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return Results.Json(new JsonObject
                {
                    ["value"] = new JsonArray(data.Subscriptions.Select(s => (JsonNode)new JsonObject
                    {
                        ["id"] = "/subscriptions/" + s["subscriptionId"],
                        ["subscriptionId"] = (string?)s["subscriptionId"],
                        ["displayName"] = (string?)s["displayName"],
                        ["state"] = (string?)s["state"]
                    }).ToArray())
                });
            }

            JsonObject? subscription = data.Subscriptions.FirstOrDefault(s => string.Equals((string?)s["subscriptionId"], parts[0], StringComparison.OrdinalIgnoreCase));
            if (subscription is null)
            {
                return ArmError(404, "SubscriptionNotFound", $"The subscription '{parts[0]}' could not be found.");
            }
            if ((bool?)subscription["denied"] == true)
            {
                return ArmError(403, "AuthorizationFailed", $"The client does not have authorization to perform action over scope '/subscriptions/{parts[0]}'.");
            }
            var accounts = subscription["accounts"]!.AsArray().Select(a => a!.AsObject()).ToList();
            string AccountId(JsonObject a) => $"/subscriptions/{subscription["subscriptionId"]}/resourceGroups/{a["resourceGroup"]}/providers/Microsoft.CognitiveServices/accounts/{a["name"]}";
            JsonObject Project(JsonObject account, string name) => new()
            {
                ["id"] = AccountId(account) + "/projects/" + name,
                ["name"] = $"{account["name"]}/{name}",
                ["type"] = "Microsoft.CognitiveServices/accounts/projects",
                ["properties"] = new JsonObject { ["endpoints"] = new JsonObject { ["AI Foundry API"] = $"https://localhost/api/projects/{name}" } }
            };

            // providers/Microsoft.CognitiveServices/accounts
            if (parts.Length == 4 && parts[1] == "providers" && parts[3] == "accounts")
            {
                // The provider namespace in part 2 is not compared, so any namespace in that place
                // lists the Cognitive Services accounts.
                return Results.Json(new JsonObject
                {
                    ["value"] = new JsonArray(accounts.Select(a => (JsonNode)new JsonObject
                    {
                        ["id"] = AccountId(a),
                        ["name"] = (string?)a["name"],
                        ["kind"] = (string?)a["kind"],
                        ["type"] = "Microsoft.CognitiveServices/accounts"
                    }).ToArray())
                });
            }
            // resourceGroups/{rg}/providers/Microsoft.CognitiveServices/accounts/{name}/projects[/{project}]
            JsonObject? account = parts.Length >= 8 && parts[1] == "resourceGroups" && parts[3] == "providers" && parts[5] == "accounts" && parts[7] == "projects"
                ? accounts.FirstOrDefault(a => string.Equals((string?)a["resourceGroup"], parts[2], StringComparison.OrdinalIgnoreCase) && string.Equals((string?)a["name"], parts[6], StringComparison.OrdinalIgnoreCase))
                : null;
            // Part 4, the provider namespace on this path, is likewise not compared.
            var projects = account?["projects"]!.AsArray().Select(p => (string)p!).ToList() ?? new List<string>();
            if (account is not null && parts.Length == 8)
            {
                return Results.Json(new JsonObject { ["value"] = new JsonArray(projects.Select(p => (JsonNode)Project(account, p)).ToArray()) });
            }
            if (account is not null && parts.Length == 9 && projects.Contains(parts[8]))
            {
                return Results.Json(Project(account, parts[8]));
            }
            return ArmError(404, "ResourceNotFound", $"The Resource '/subscriptions/{path}' was not found.");
        });

        app.MapGet("/api/projects/{project}/deployments", (string project, HttpContext context) =>
        {
            if (!data.HasIssuedToken(context.Request))
            {
                return ArmError(401, "Unauthorized", "The access token is missing or invalid.");
            }
            // The project name is not used, so every project lists the same deployments.
            return Results.Json(new JsonObject
            {
                ["value"] = new JsonArray(data.Deployments.Select(d => (JsonNode)new JsonObject
                {
                    ["type"] = "ModelDeployment",
                    ["name"] = (string?)d["name"],
                    ["modelName"] = (string?)d["modelName"],
                    ["modelVersion"] = (string?)d["modelVersion"],
                    ["modelPublisher"] = (string?)d["publisher"],
                    ["capabilities"] = d["capabilities"]!.DeepClone()
                }).ToArray())
            });
        });
    }

    private static IResult EntraError(int status, string error, string description) =>
        Results.Json(new JsonObject
        {
            ["error"] = error,
            ["error_description"] = description,
            ["error_codes"] = new JsonArray(int.Parse(new string(description["AADSTS".Length..].TakeWhile(char.IsDigit).ToArray()))),
            ["timestamp"] = DateTime.UtcNow.ToString("u"),
            ["trace_id"] = Guid.NewGuid().ToString(),
            ["correlation_id"] = Guid.NewGuid().ToString()
        }, statusCode: status);

    private static IResult ArmError(int status, string code, string message) =>
        Results.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }, statusCode: status);
}
