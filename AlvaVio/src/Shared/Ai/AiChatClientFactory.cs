/*
 * Builds a Microsoft.Extensions.AI IChatClient for one of three providers, chosen by the
 * configuration's ProviderType: a QuestHosted OpenAI-compatible endpoint, Azure AI Foundry, or AWS
 * Bedrock. Each builder checks its required settings and throws a message naming the missing
 * setting before any client is created. Bedrock credentials come from explicit keys, a named
 * shared profile, or the SDK's default chain, and SSO credentials pass through AwsSsoLogin.
 * Foundry asks the connection which protocol a deployment speaks, then builds either an Anthropic
 * client or an Azure OpenAI client, using the connection's token credential when it has one and
 * the API key otherwise.
 */
using System.ClientModel;
using System.ClientModel.Primitives;
using System.Net.Http.Headers;
using Amazon;
using Amazon.BedrockRuntime;
using Amazon.Runtime;
using Amazon.Runtime.CredentialManagement;
using Azure;
using Azure.AI.OpenAI;
using Azure.AI.Projects;
using Azure.Core;
using Azure.Identity;
using Microsoft.Extensions.AI;
using OpenAI;
using OpenAI.Chat;
using AlvaVio.Ai;

namespace AlvaVio.Shared.Ai;

internal static class AiChatClientFactory
{
    /// <summary>
    /// The ModelName check runs before dispatch, so every provider path below starts with a
    /// non-blank model name.
    /// </summary>
    public static IChatClient CreateChatClient(IApplicationProvider headerProvider, LlmClientConfiguration clientConfiguration, AiConnection connection)
    {
        if (string.IsNullOrWhiteSpace(clientConfiguration.ModelName))
        {
            throw new InvalidOperationException("ModelName is required.");
        }

        // An unknown ProviderType value falls to the throwing default arm. QuestHosted yields an
        // OpenAI ChatClient that is adapted here with AsIChatClient, while the other two builders
        // already return IChatClient.
        return clientConfiguration.ProviderType switch
        {
            AiChatProviderType.QuestHosted => CreateQuestHostedChatClient(headerProvider, clientConfiguration).AsIChatClient(),
            AiChatProviderType.AzureAiFoundry => CreateAzureAiFoundryChatClient(clientConfiguration, connection),
            AiChatProviderType.AwsBedrock => CreateAwsBedrockChatClient(clientConfiguration),
            _ => throw new InvalidOperationException($"Unsupported provider type: {clientConfiguration.ProviderType}"),
        };
    }

    private static IChatClient CreateAwsBedrockChatClient(LlmClientConfiguration clientConfiguration)
    {
        if (string.IsNullOrWhiteSpace(clientConfiguration.ModelName))
        {
            throw new InvalidOperationException("ModelName is required when provider type is AwsBedrock. Use the Bedrock model id or inference profile ARN for your model.");
        }

        // The region is checked before any credential store is read, so a missing region fails
        // first.
        if (string.IsNullOrWhiteSpace(clientConfiguration.AwsRegion))
        {
            throw new InvalidOperationException("AwsRegion is required when provider type is AwsBedrock, for example us-east-1.");
        }

        var regionEndpoint = RegionEndpoint.GetBySystemName(clientConfiguration.AwsRegion);
        var bedrockClient = CreateBedrockRuntimeClient(clientConfiguration, regionEndpoint);

        // The model name is passed through unchanged, so it must be a Bedrock model id or
        // inference profile ARN.
        return new BedrockChatClient(bedrockClient, clientConfiguration.ModelName);
    }

    private static AmazonBedrockRuntimeClient CreateBedrockRuntimeClient(LlmClientConfiguration clientConfiguration, RegionEndpoint region)
    {
        // AuthMode picks the credential source. Any mode outside the three AWS values, including
        // ApiKey, throws.
        switch (clientConfiguration.AuthMode)
        {
            case AiChatAuthMode.AwsAccessKey:
                if (string.IsNullOrWhiteSpace(clientConfiguration.AwsAccessKeyId) || string.IsNullOrWhiteSpace(clientConfiguration.AwsSecretAccessKey))
                {
                    throw new InvalidOperationException("AwsAccessKeyId and AwsSecretAccessKey are required when AuthMode is AwsAccessKey.");
                }

                Amazon.Runtime.AWSCredentials credentials;
                // A non-blank session token selects SessionAWSCredentials. With a blank or null
                // token, the key pair alone goes into BasicAWSCredentials.
                if (!string.IsNullOrWhiteSpace(clientConfiguration.AwsSessionToken))
                {
                    credentials = new Amazon.Runtime.SessionAWSCredentials(clientConfiguration.AwsAccessKeyId, clientConfiguration.AwsSecretAccessKey, clientConfiguration.AwsSessionToken);
                }
                else
                {
                    credentials = new Amazon.Runtime.BasicAWSCredentials(clientConfiguration.AwsAccessKeyId, clientConfiguration.AwsSecretAccessKey);
                }

                return new AmazonBedrockRuntimeClient(credentials, region);
            case AiChatAuthMode.AwsProfile:
                return CreateBedrockRuntimeClientFromProfile(clientConfiguration.AwsProfileName, region);
            case AiChatAuthMode.AwsDefault:
                return CreateBedrockRuntimeClientFromDefaultChain(region);
            default:
                throw new InvalidOperationException("AuthMode must be AwsAccessKey, AwsProfile or AwsDefault when provider type is AwsBedrock.");
        }
    }

    private static AmazonBedrockRuntimeClient CreateBedrockRuntimeClientFromDefaultChain(RegionEndpoint region)
    {
        Amazon.Runtime.AWSCredentials credentials;
        try
        {
            // Credentials are resolved here so that a missing setup can be caught and reported
            // before any client exists.
            credentials = Amazon.Runtime.Credentials.DefaultAWSCredentialsIdentityResolver.GetCredentials();
        }
        catch (Exception exception) when (exception is AmazonClientException or InvalidOperationException)
        {
            // On failure, the profile name the default resolver would use is looked up. If it
            // names an SSO profile, the profile path is tried instead; otherwise the failure is
            // rethrown with the original as its inner exception.
            var profileName = Amazon.Runtime.Credentials.DefaultAWSCredentialsIdentityResolver.GetProfileName();
            if (new CredentialProfileStoreChain().TryGetProfile(profileName, out var profile) && AwsSsoLogin.IsSsoProfile(profile))
            {
                return CreateBedrockRuntimeClientFromProfile(profileName, region);
            }

            throw new InvalidOperationException("No AWS credentials were found in the default credential chain (environment variables, shared credentials/config files, ECS/EC2 roles). Configure ambient AWS credentials, or use AuthMode AwsAccessKey or AwsProfile.", exception);
        }

        // SSO credentials from the default chain get the same login check as the profile path and
        // are handed to the client explicitly.
        if (credentials is SSOAWSCredentials)
        {
            AwsSsoLogin.EnsureLoggedIn(credentials, Amazon.Runtime.Credentials.DefaultAWSCredentialsIdentityResolver.GetProfileName());
            return new AmazonBedrockRuntimeClient(credentials, region);
        }

        // For any other credential type, the resolved object is not passed on. The region-only
        // constructor leaves the SDK to resolve credentials itself.
        return new AmazonBedrockRuntimeClient(region);
    }

    private static AmazonBedrockRuntimeClient CreateBedrockRuntimeClientFromProfile(string? profileName, RegionEndpoint region)
    {
        // This is reached from AwsProfile mode and from the SSO fallback in the default-chain
        // path. A blank name is rejected before the stores are read.
        if (string.IsNullOrWhiteSpace(profileName))
        {
            throw new InvalidOperationException("AwsProfileName is required when AuthMode is AwsProfile. Use AuthMode AwsDefault to rely on the AWS default credential chain instead.");
        }

        CredentialProfileStoreChain credentialStore = new CredentialProfileStoreChain();
        // The profile is fetched first so that a missing name gets its own message. The
        // null-credentials branch below also uses it to tell SSO profiles from others.
        if (!credentialStore.TryGetProfile(profileName, out var credentialProfile))
        {
            throw new InvalidOperationException($"AWS profile '{profileName}' was not found in the shared credentials/config files.");
        }

        Amazon.Runtime.AWSCredentials? credentials;
        try
        {
            // The bool result is ignored, and a null credentials value is handled below. Loader
            // exceptions of the two caught types are wrapped with the profile name and their
            // message.
            credentialStore.TryGetAWSCredentials(profileName, out credentials);
        }
        catch (Exception exception) when (exception is AmazonClientException or InvalidOperationException)
        {
            throw new InvalidOperationException($"AWS profile '{profileName}' could not be loaded: {exception.Message}", exception);
        }

        if (credentials is null)
        {
            // An SSO profile that yields no credentials is reported as incomplete, and the message
            // lists the SSO keys to check.
            throw new InvalidOperationException(AwsSsoLogin.IsSsoProfile(credentialProfile)
                ? $"AWS profile '{profileName}' is configured for SSO but is incomplete. Ensure sso_account_id, sso_role_name and sso_start_url/sso_region (directly or via sso_session) are set."
                : $"AWS profile '{profileName}' does not contain usable credentials.");
        }
        // Every profile that yields credentials passes through EnsureLoggedIn before the client is
        // built, whatever its credential type.
        AwsSsoLogin.EnsureLoggedIn(credentials, profileName);
        return new AmazonBedrockRuntimeClient(credentials, region);
    }

    private static IChatClient CreateAzureAiFoundryChatClient(LlmClientConfiguration clientConfiguration, AiConnection connection)
    {
        if (string.IsNullOrWhiteSpace(clientConfiguration.Endpoint))
        {
            // Unlike the other checks, this throws ArgumentException, so a caller catching only
            // InvalidOperationException will not catch it.
            throw new ArgumentException(
                "Endpoint is required when provider type is AzureAiFoundry. For Entra or service principal connections, select a project first (models?projectId=). Otherwise use the Foundry project endpoint (https://<resource>.services.ai.azure.com/api/projects/<project>) or the resource endpoint (https://<resource>.services.ai.azure.com/).");
        }

        // Only ApiKey mode demands a key here. Other modes may leave ApiKey null.
        if (clientConfiguration.AuthMode == AiChatAuthMode.ApiKey
               && string.IsNullOrWhiteSpace(clientConfiguration.ApiKey))
        {
            throw new InvalidOperationException("ApiKey is required when AuthMode is ApiKey.");
        }

        if (string.IsNullOrWhiteSpace(clientConfiguration.ModelName))
        {
            throw new InvalidOperationException("ModelName is required when provider type is AzureAiFoundry. Use the Foundry deployment name, not the base model name.");
        }

        // Enum.IsDefined rejects only numeric values with no named member, for example
        // (AiChatAuthMode)99. AWS modes and ApiKey both pass this check.
        ValidateSupportedAuthMode(clientConfiguration.AuthMode, "AzureAiFoundry");

        // The credential may be null, and the client choice below then falls back to the API key.
        // Both client paths use the resource endpoint derived from the configured endpoint.
        TokenCredential tokenCredential = connection.GetCredential();
        string resourceEndpoint = FoundryEndpoint.GetResourceEndpoint(clientConfiguration.Endpoint!);

        // Anthropic deployments use the Foundry Anthropic endpoint rather than the OpenAI-compatible
        // chat completions path.
        ModelProtocol protocol = connection.ResolveModelAsync(clientConfiguration.ModelName).GetAwaiter().GetResult();
        // The protocol above was obtained by blocking on ResolveModelAsync with
        // GetAwaiter().GetResult(). Its failure therefore surfaces as the original exception
        // rather than an AggregateException.
        if (protocol == ModelProtocol.Anthropic)
        {
            // The Anthropic client receives both the API key and the token credential, and either
            // one may be null.
            return new AnthropicFoundryChatClient(resourceEndpoint, clientConfiguration.ModelName, clientConfiguration.ApiKey, tokenCredential);
        }

        // The non-Anthropic path uses the same resource endpoint as the base address of the
        // OpenAI-compatible client.
        var openAiCompatibleBaseUrl = new Uri(resourceEndpoint);

        AzureOpenAIClientOptions azureOpenAiOptions = new AzureOpenAIClientOptions();
        // PerCall places the policy once per logical request, ahead of the per-try retry stages.
        azureOpenAiOptions.AddPolicy(new StreamOptionsFallbackPolicy(), PipelinePosition.PerCall);

        // A token credential takes precedence over the key whenever one exists, even in ApiKey
        // mode.
        AzureOpenAIClient azureOpenAIClient = tokenCredential is not null
            ? new AzureOpenAIClient(openAiCompatibleBaseUrl, tokenCredential, azureOpenAiOptions)
            : new AzureOpenAIClient(openAiCompatibleBaseUrl, new AzureKeyCredential(clientConfiguration.ApiKey!), azureOpenAiOptions);

        return azureOpenAIClient.GetChatClient(clientConfiguration.ModelName).AsIChatClient();
    }

    private static void ValidateSupportedAuthMode(AiChatAuthMode authMode, string providerName)
    {
        if (!Enum.IsDefined(typeof(AiChatAuthMode), authMode))
        {
            throw new InvalidOperationException($"AuthMode must be a supported value for {providerName} provider.");
        }
    }

    private static ChatClient CreateQuestHostedChatClient(IApplicationProvider headerProvider, LlmClientConfiguration clientConfiguration)
    {
        // The Uri becomes the client's base address and is also handed to the header policy.
        if (string.IsNullOrWhiteSpace(clientConfiguration.Uri))
        {
            throw new InvalidOperationException("Uri is required for the Contoso-hosted chat client.");
        }

        if (string.IsNullOrWhiteSpace(clientConfiguration.ModelName))
        {
            throw new InvalidOperationException("ModelName is required for the Contoso-hosted chat client.");
        }

        AzureOpenAIClientOptions openAiClientOptions = new AzureOpenAIClientOptions();
        // CustomHeaderPolicy runs once per call with the header provider and the same Uri.
        // RemoveApiKeyHeaderPolicy runs on every attempt, including retries, and receives the same
        // literal key that is given to AzureKeyCredential below.
        openAiClientOptions.AddPolicy(new CustomHeaderPolicy(headerProvider, clientConfiguration.Uri), PipelinePosition.PerCall);
        openAiClientOptions.AddPolicy(new RemoveApiKeyHeaderPolicy("dummy"), PipelinePosition.PerTry);

        AzureOpenAIClient azureOpenAIClient = new AzureOpenAIClient(
            new Uri(clientConfiguration.Uri),
            new AzureKeyCredential("dummy"),
            openAiClientOptions);

        // The OpenAI ChatClient is returned as is, and CreateChatClient adapts it to IChatClient.
        return azureOpenAIClient.GetChatClient(clientConfiguration.ModelName);
    }
}
