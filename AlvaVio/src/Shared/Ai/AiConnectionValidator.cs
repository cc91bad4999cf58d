/*
 * Checks an LLM client configuration before a connection is used. It throws ArgumentException with
 * a message that names the first setting found missing or malformed. Which settings are required
 * depends on the provider type and, for AzureAiFoundry, on the auth mode. Checks run in a fixed
 * order, so only the first failure is reported. For certificate auth it also runs the certificate
 * lookup, so that lookup happens during validation.
 */
namespace AlvaVio.Shared.Ai;

using AlvaVio.Ai;

/// <summary>
/// Facade helpers for AI connection validation, layered above <see cref="AiConnection"/>.
/// </summary>
internal static class AiConnectionValidator
{
    /// <summary>
    /// Validates an <see cref="LlmClientConfiguration"/> for the connection lifecycle.
    /// </summary>
    public static void ValidateConnection(LlmClientConfiguration configuration)
    {
        // Enum.IsDefined rejects numeric values cast into the enum that match no named member,
        // such as (AiChatProviderType)99. A defined provider type with no case in the switch below
        // passes without further checks.
        if (!Enum.IsDefined(configuration.ProviderType))
        {
            throw new ArgumentException($"Unsupported provider type: {configuration.ProviderType}.");
        }

        switch (configuration.ProviderType)
        {
            case AiChatProviderType.QuestHosted:
                Require(configuration.Uri, "Uri is required when provider type is QuestHosted.");
                break;
            case AiChatProviderType.AzureAiFoundry:
                // The endpoint is mandatory only for ApiKey auth. The Entra and service principal
                // modes may leave it blank.
                if (configuration.AuthMode == AiChatAuthMode.ApiKey)
                {
                    Require(configuration.Endpoint, "Endpoint is required when provider type is AzureAiFoundry and AuthMode is ApiKey.");
                }

                // A non-blank endpoint must parse as an absolute URI even where it is optional, so
                // a relative value such as "foo/bar" fails.
                if (!string.IsNullOrWhiteSpace(configuration.Endpoint)
                    && !Uri.TryCreate(configuration.Endpoint, UriKind.Absolute, out _))
                {
                    throw new ArgumentException("Endpoint must be an absolute URL, for example https://<resource>.services.ai.azure.com/api/projects/<project>.");
                }

                switch (configuration.AuthMode)
                {
                    case AiChatAuthMode.EntraInteractive:
                        break;
                    case AiChatAuthMode.ApiKey:
                        Require(configuration.ApiKey, "ApiKey is required when AuthMode is ApiKey.");
                        break;
                    case AiChatAuthMode.ServicePrincipalSecret:
                        Require(configuration.TenantId, "TenantId is required when AuthMode is ServicePrincipalSecret.");
                        Require(configuration.ClientId, "ClientId is required when AuthMode is ServicePrincipalSecret.");
                        Require(configuration.ClientSecret, "ClientSecret is required when AuthMode is ServicePrincipalSecret.");
                        break;
                    case AiChatAuthMode.ServicePrincipalCertificate:
                        Require(configuration.TenantId, "TenantId is required when AuthMode is ServicePrincipalCertificate.");
                        Require(configuration.ClientId, "ClientId is required when AuthMode is ServicePrincipalCertificate.");
                        Require(configuration.CertificateThumbprint, "CertificateThumbprint is required when AuthMode is ServicePrincipalCertificate.");
                        // Only the lookup matters here, so the returned certificate is disposed at
                        // once.
                        AiConnection.FindCertificateByThumbprint(configuration.CertificateThumbprint).Dispose();
                        break;
                    default:
                        // Reached by auth mode values that have no case above, including undefined
                        // numeric values.
                        throw new ArgumentException($"AuthMode {configuration.AuthMode} is not supported for AzureAiFoundry.");
                }

                break;
            case AiChatProviderType.AwsBedrock:
                Require(configuration.AwsRegion, "AwsRegion is required when provider type is AwsBedrock.");
                break;
        }
    }

    private static void Require(string value, string message)
    {
        // Null, empty and whitespace-only values such as "  " all count as missing.
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException(message);
        }
    }
}
