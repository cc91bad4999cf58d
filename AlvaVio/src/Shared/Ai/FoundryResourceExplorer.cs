/*
 * Lists enabled subscriptions, the AIServices-kind Cognitive Services accounts in a subscription,
 * and the projects under an account, then resolves one project's Foundry endpoint. The Id from
 * each list is passed to the next call. The list methods page through results with GetAllAsync,
 * and every request goes through GetAsync, which sends a management-scope bearer token and turns
 * 401, 403 and 404 into distinct exceptions. Ids passed back in are checked by IsArmId before
 * being placed in a request path.
 */
using Azure.Core;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using AlvaVio.Ai;

namespace AlvaVio.Shared.Ai;

/// <summary>
/// Enumerates Azure AI Foundry Resources and Projects with ARM.
/// </summary>
internal static class FoundryResourceExplorer
{
	public const string ManagementScope = "https://management.azure.com/.default";
	private const string ManagementEndpoint = "https://management.azure.com";
	private const string SubscriptionsApiVersion = "2022-12-01";
	private const string CognitiveServicesApiVersion = "2025-06-01";
	private const string FoundryEndpointName = "AI Foundry API";
	/// <summary>
	/// One HttpClient is shared by all requests, and its 30-second timeout applies to each single
	/// page request, not to a whole paged listing.
	/// </summary>
	private static readonly HttpClient s_httpClient = new() { Timeout = TimeSpan.FromSeconds(30) };

	public static async Task<IReadOnlyList<AiFoundryListItem>> ListSubscriptionsAsync(TokenCredential credential, CancellationToken cancellationToken)
	{
		var values = await GetAllAsync(
			credential,
			$"/subscriptions?api-version={SubscriptionsApiVersion}",
			cancellationToken);
		// Only subscriptions whose state is exactly "Enabled" (case-sensitive) are kept, and a
		// subscription without a displayName shows its id as the name.
		return Sorted(values
			.Where(s => GetString(s, "state") == "Enabled")
			.Select(s => new AiFoundryListItem
			{
				Id = GetString(s, "subscriptionId"),
				Name = GetString(s, "displayName") ?? GetString(s, "subscriptionId")
			}));
	}

	public static async Task<IReadOnlyList<AiFoundryListItem>> ListResourcesAsync(
		TokenCredential credential,
		string subscriptionId,
		CancellationToken cancellationToken)
	{
		// The parsed Guid, not the raw string, is put into the URL, so only a well-formed GUID
		// reaches the request, written in lowercase hyphenated form whatever casing or braces the
		// input had.
		if (!Guid.TryParse(subscriptionId, out var subscription))
			throw new ArgumentException("subscriptionId must be a subscription GUID.");

		var values = await GetAllAsync(
			credential,
			$"/subscriptions/{subscription}/providers/Microsoft.CognitiveServices/accounts?api-version={CognitiveServicesApiVersion}",
			cancellationToken);
		return Sorted(values
			.Where(a => string.Equals(GetString(a, "kind"), "AIServices", StringComparison.OrdinalIgnoreCase))
			.Select(a => new AiFoundryListItem
			{
				Id = GetString(a, "id"),
				Name = GetString(a, "name")
			}));
	}

	public static async Task<IReadOnlyList<AiFoundryListItem>> ListProjectsAsync(
		TokenCredential credential,
		string resourceId,
		CancellationToken cancellationToken)
	{
		// Eight segments is an account id,
		// subscriptions/{guid}/resourceGroups/{group}/providers/Microsoft.CognitiveServices/accounts/{name},
		// which is the Id that ListResourcesAsync returns.
		if (!IsArmId(resourceId, 8))
			throw new ArgumentException("resourceId must be a Foundry resource id from foundry/resources.");

		var values = await GetAllAsync(
			credential,
			$"/{resourceId.Trim('/')}/projects?api-version=2025-06-01",
			cancellationToken);
		return Sorted(values.Select(p =>
		{
			var id = GetString(p, "id");
			// When the name holds slashes, as in "acct/proj", only the last segment ("proj") is
			// shown.
			var segments = GetString(p, "name").Split('/');
			return new AiFoundryListItem { Id = id, Name = segments[^1] };
		}));
	}

	public static async Task<string> GetProjectEndpointAsync(
		TokenCredential credential,
		string projectId,
		CancellationToken cancellationToken)
	{
		var id = projectId.Trim('/');
		var segments = id.Split('/');
		// A project id is an account id plus projects/{name}: ten segments, with "projects" at
		// index 8. IsArmId runs first and short-circuits, so segments[8] is read only once ten
		// segments are known to exist.
		if (!IsArmId(id, 10) || !segments[8].Equals("projects", StringComparison.OrdinalIgnoreCase))
			throw new ArgumentException("projectId must be a Foundry project id from foundry/projects.");

		var project = await GetAsync(credential, $"/{id}?api-version=2025-06-01", cancellationToken);
		// The endpoint comes from properties.endpoints under the "AI Foundry API" key. If any
		// level is absent the method throws, naming the project by the id's last segment.
		var endpoint = GetFoundryEndpoint(project);
		return endpoint ?? throw new InvalidOperationException(
			$"Foundry project '{segments[^1]}' has no '{FoundryEndpointName}' endpoint.");
	}

	/// <summary>
	/// The resource group and account name segments are not matched by name. Like every segment,
	/// they must be non-empty, not "..", and free of ? # % \, so an id cannot add path levels or a
	/// query when put into a URL.
	/// </summary>
	private static bool IsArmId(string id, int segments)
	{
		var parts = id.Trim('/').Split('/');
		return parts.Length == segments
			&& parts[0].Equals("subscriptions", StringComparison.OrdinalIgnoreCase)
			&& Guid.TryParse(parts[1], out _)
			&& parts[2].Equals("resourceGroups", StringComparison.OrdinalIgnoreCase)
			&& parts[4].Equals("providers", StringComparison.OrdinalIgnoreCase)
			&& parts[5].Equals("Microsoft.CognitiveServices", StringComparison.OrdinalIgnoreCase)
			&& parts[6].Equals("accounts", StringComparison.OrdinalIgnoreCase)
			&& parts.All(p => p.Length > 0 && p != ".." && p.IndexOfAny(['?', '#', '%', '\\']) < 0);
	}

	private static IReadOnlyList<AiFoundryListItem> Sorted(IEnumerable<AiFoundryListItem> items) =>
		[.. items.OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase)];

	private static string? GetFoundryEndpoint(JsonElement item) =>
		item.TryGetProperty("properties", out var properties)
			&& properties.TryGetProperty("endpoints", out var endpoints)
			&& endpoints.TryGetProperty(FoundryEndpointName, out var endpoint)
				? endpoint.GetString()
				: null;

	private static string? GetString(JsonElement item, string name) =>
		item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
			? value.GetString()
			: null;

	private static async Task<List<JsonElement>> GetAllAsync(
		TokenCredential credential,
		string path,
		CancellationToken cancellationToken)
	{
		var items = new List<JsonElement>();
		// Full URLs are kept so each nextLink can be checked against the management host. The host
		// is then stripped before calling GetAsync, which adds it back, and the check below
		// guarantees the stripped part starts with "/".
		string? nextPath = ManagementEndpoint + path;
		while (nextPath is not null)
		{
			var page = await GetAsync(credential, nextPath[ManagementEndpoint.Length..], cancellationToken);
			if (page.TryGetProperty("value", out var values))
				items.AddRange(values.EnumerateArray());

			nextPath = page.TryGetProperty("nextLink", out var nextLink) ? nextLink.GetString() : null;
			// The bearer token must never leave management.azure.com - relative path only.
			if (nextPath is not null && !nextPath.StartsWith(ManagementEndpoint + "/", StringComparison.OrdinalIgnoreCase))
				throw new InvalidOperationException("Unexpected nextLink from Azure Resource Manager: " + nextPath);
		}
		return items;
	}

	private static async Task<JsonElement> GetAsync(
		TokenCredential credential,
		string path,
		CancellationToken cancellationToken)
	{
		// A token is requested from the credential for every single request, including each page
		// of a listing.
		var token = await credential.GetTokenAsync(new TokenRequestContext([ManagementScope]), cancellationToken);
		using var request = new HttpRequestMessage(HttpMethod.Get, ManagementEndpoint + path);
		request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Token);
		using var response = await s_httpClient.SendAsync(request, cancellationToken);
		// The body is read before the status check so the 403 and generic failure messages can
		// carry Azure's error text.
		var body = await response.Content.ReadAsStringAsync(cancellationToken);
		switch (response.StatusCode)
		{
			case HttpStatusCode.Unauthorized:
				throw new AiAuthRequiredException("Your Azure sign-in is missing or has expired. Sign in again.");
			case HttpStatusCode.Forbidden:
				throw new AiForbiddenException(
					"Azure denied access (HTTP 403). The signed-in identity needs at least the Reader role " +
					"on the subscription, resource or project.\n\nDetails: " + body);
			case HttpStatusCode.NotFound:
				throw new KeyNotFoundException("Azure resource was not found: " + path.Split('?')[0]);
		}

		if (!response.IsSuccessStatusCode)
			throw new InvalidOperationException($"Azure Resource Manager returned HTTP {(int)response.StatusCode}: {body}");

		using var document = JsonDocument.Parse(body);
		// Clone detaches the root from the document, which is disposed when the method returns.
		// Without it, the elements GetAllAsync collects across pages would be unusable.
		return document.RootElement.Clone();
	}
}
