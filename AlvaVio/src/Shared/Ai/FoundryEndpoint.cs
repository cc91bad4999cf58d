namespace AlvaVio.Shared.Ai;

/// <summary>
/// Pure endpoint normalisation: derives the classic AI Foundry resource endpoint from any project
/// endpoint, and exposes the Cognitive Services data-plane scope.
/// </summary>
internal static class FoundryEndpoint
{
	/// <summary>OAuth scope of the AI Foundry / Azure OpenAI data plane (as a v1 resource id).</summary>
	public const string CognitiveServicesScope = "https://cognitiveservices.azure.com/.default";

	/// <summary>
	/// Matched case-insensitively; the first occurrence marks where the project part starts, so
	/// everything from it onward is dropped.
	/// </summary>
	private const string ProjectSegment = "/api/projects/";

	/// <summary>
	/// Derives the classic AI Foundry resource endpoint from any endpoint the user may configure -
	/// strips the <c>/api/projects/...</c> part and makes sure it ends with a slash.
	/// Already-classic endpoints pass through unchanged (beyond the slash).
	/// </summary>
	public static string GetResourceEndpoint(string endpoint)
	{
		var idx = endpoint.IndexOf(ProjectSegment, StringComparison.OrdinalIgnoreCase);
		var resource = idx >= 0 ? endpoint[..idx] : endpoint;
		// Trimming first and then appending keeps exactly one trailing slash, even when the input
		// ended in several.
		return resource.TrimEnd('/') + "/";
	}

	/// <summary>
	/// Derives the Foundry project root (without a trailing slash) from an endpoint that points at a
	/// project, or <c>null</c> when the endpoint is not a project endpoint.
	/// </summary>
	public static string? GetProjectEndpoint(string endpoint)
	{
		// Null and whitespace endpoints fail this check, so they return null instead of throwing.
		if (!IsProjectEndpoint(endpoint))
			return null;
		// Only trailing slashes are removed; any path after the project name is kept.
		return endpoint.TrimEnd('/');
	}

	/// <summary>Whether the endpoint points at a Foundry project rather than a bare resource.</summary>
	public static bool IsProjectEndpoint(string endpoint)
		=> !string.IsNullOrWhiteSpace(endpoint)
			&& endpoint.Contains(ProjectSegment, StringComparison.OrdinalIgnoreCase);
}
