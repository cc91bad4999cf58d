/*
 * Keeps one provider connection's sign-in state, credential and model catalog, and turns auth
 * failures into AiSignInResult values for the caller. SignInAsync first tries a silent token from
 * the lazily created credential, then checks the tenant, and only then opens a browser flow with a
 * deadline; the resulting account record is written to disk and read back by the constructor after
 * a restart. Project selection rewrites Configuration.Endpoint and empties both caches, so
 * ResolveModelAsync lists the project again and probes unknown deployments on demand. m_lock
 * guards the credential, the account record, the model cache and the probe cache; network calls
 * run outside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Azure.AI.Projects;
using Azure.Core;
using Azure.Identity;
using AlvaVio.Ai;

namespace AlvaVio.Shared.Ai
{
    /// <summary>
    /// Holds the Azure AI connection for the Host's services: caches the token
    /// credential so the user signs in once, and caches the model catalog of the
    /// selected Foundry project.
    /// </summary>
    internal sealed class AiConnection
    {
        /// <summary>
        /// Name of the persisted token cache, so the sign-in (refresh token)
        /// survives process restarts. App-agnostic, so one sign-in is shared.
        /// </summary>
        public const string TokenCacheName = "ToadChat";

        /// <summary>
        /// Deadline for the interactive sign-in, so a failed or abandoned
        /// browser flow does not wait forever.
        /// </summary>
        private static readonly TimeSpan s_interactiveTimeout = TimeSpan.FromMinutes(5);

        /// <summary>
        /// This text names the same five minutes as s_interactiveTimeout, so both must change
        /// together.
        /// </summary>
        private const string SignInTimeoutMessage =
            "Sign-in did not complete within 5 minutes. If the browser showed an error, " +
            "check the Tenant Id and Client Id in the connection settings and sign in again.";

        /// <summary>Tenant validation result for a not-found tenant.</summary>
        private string TenantNotFoundMessage =>
            $"Tenant '{Configuration.TenantId}' was not found. Check the Tenant Id in the connection settings.";

        /// <summary>
        /// Shared by every instance for tenant checks; when the 30 second timeout is hit, the call
        /// throws OperationCanceledException, which ValidateTenantAsync treats as "cannot check"
        /// unless the caller cancelled.
        /// </summary>
        private static readonly HttpClient s_httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// Caches the sign-in (account info: username, tenant id, client id,
        /// authority) so a restart keeps the account selected at sign in. The
        /// refresh token itself lives in the persisted token cache. Deleted by
        /// SignOut and DeletePersistedSignIn.
        /// </summary>
        private static readonly string s_recordFilePath =
            System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ToadChat", "auth-record.json");

        /// <summary>
        /// Account of the last sign-in. It is handed to the credential when the credential is
        /// created, and it supplies Account in SignedIn results; it stays null in service principal
        /// modes.
        /// </summary>
        private AuthenticationRecord m_authenticationRecord;
        /// <summary>
        /// Created lazily under m_lock by GetCredential and reset to null by SignOut, so the next
        /// call builds a fresh credential.
        /// </summary>
        private TokenCredential m_credential;
        /// <summary>
        /// Guards m_credential, m_authenticationRecord, m_models and m_probedProtocols; no await
        /// happens while it is held.
        /// </summary>
        private readonly object m_lock = new object();
        /// <summary>
        /// Deployment name to listed metadata, case-insensitive, so a lookup of "GPT-4o" finds a
        /// deployment listed as "gpt-4o".
        /// </summary>
        private readonly Dictionary<string, AiFoundryModelInfo> m_models =
            new Dictionary<string, AiFoundryModelInfo>(StringComparer.OrdinalIgnoreCase);

        public AiConnection(LlmClientConfiguration configuration)
        {
            Configuration = configuration;
            // Only interactive sign-in uses a saved account; a record saved for another tenant or
            // app registration is dropped by MatchingRecord, so that user must sign in again.
            if (configuration.AuthMode == AiChatAuthMode.EntraInteractive)
            {
                m_authenticationRecord = MatchingRecord(LoadRecord());
            }
        }

        public LlmClientConfiguration Configuration { get; }
        public bool IsFoundry => Configuration.ProviderType == AiChatProviderType.AzureAiFoundry;
        public bool IsSignedIn { get; private set; }

        /// <summary>
        /// Normalized project data-plane endpoint, or null when no Foundry
        /// project is selected.
        /// </summary>
        public string ProjectEndpoint => FoundryEndpoint.GetProjectEndpoint(Configuration.Endpoint);

        /// <summary>
        /// The pattern binds to AuthMode only and is then combined with IsFoundry, so a non-Foundry
        /// provider never uses a token credential, whatever its auth mode; ApiKey on Foundry also
        /// yields false.
        /// </summary>
        public bool UsesTokenCredential =>
            IsFoundry && Configuration.AuthMode is AiChatAuthMode.EntraInteractive
                or AiChatAuthMode.ServicePrincipalSecret or AiChatAuthMode.ServicePrincipalCertificate;

        /// <summary>
        /// True when another configuration uses the same credential settings,
        /// so this connection's signed-in credential can serve it too.
        /// </summary>
        public bool HasSameAuthSettings(LlmClientConfiguration other)
        {
            var c = Configuration;
            // Endpoint and Uri are compared ignoring case, while tenant, client ids and secrets
            // use ordinal equality. Ids differing only in casing therefore count as different
            // settings here, unlike in IsSameId.
            return c.ProviderType == other.ProviderType && c.AuthMode == other.AuthMode
                && string.Equals(c.Endpoint, other.Endpoint, StringComparison.OrdinalIgnoreCase)
                && string.Equals(c.Uri, other.Uri, StringComparison.OrdinalIgnoreCase)
                && c.TenantId == other.TenantId && c.ClientId == other.ClientId
                && c.ClientSecret == other.ClientSecret && c.CertificateThumbprint == other.CertificateThumbprint
                && c.ApiKey == other.ApiKey
                && c.AwsRegion == other.AwsRegion && c.AwsProfileName == other.AwsProfileName
                && c.AwsAccessKeyId == other.AwsAccessKeyId && c.AwsSecretAccessKey == other.AwsSecretAccessKey
                && c.AwsSessionToken == other.AwsSessionToken;
        }

        /// <summary>
        /// Returns null for key-based or non-Foundry setups, so callers must check for null before
        /// use.
        /// </summary>
        public TokenCredential GetCredential()
        {
            if (!UsesTokenCredential)
            {
                return null;
            }
            lock (m_lock)
            {
                // If CreateCredential throws (missing ids or a bad certificate), m_credential
                // stays null and the next call tries again.
                return m_credential ??= CreateCredential();
            }
        }

        private async Task AuthenticateInteractiveAsync(TokenRequestContext context, CancellationToken cancellationToken)
        {
            // The cast holds because SignInAsync reaches this only in EntraInteractive mode; the
            // returned record replaces the one in memory and is then saved for restarts.
            m_authenticationRecord = await ((InteractiveBrowserCredential)GetCredential())
                .AuthenticateAsync(context, cancellationToken);
            SaveRecord(m_authenticationRecord);
            IsSignedIn = true;
        }

        public async Task<AiSignInResult> SignInAsync(bool interactive, CancellationToken cancellationToken = default)
        {
            try
            {
                // The host owns sign-in for QuestHosted, so IsSignedIn is left unchanged.
                if (Configuration.ProviderType == AiChatProviderType.QuestHosted)
                {
                    return new AiSignInResult { Status = AiSignInStatus.ManagedByHost };
                }
                // Key-based providers have nothing to sign in to, so they count as signed in at
                // once.
                if (!UsesTokenCredential)
                {
                    IsSignedIn = true;
                    return new AiSignInResult { Status = AiSignInStatus.SignedIn };
                }
                // With no project endpoint yet, the token is asked for the management scope, which
                // the subscription, resource and project listings need; once a project is set, the
                // data-plane scope is used instead.
                var scope = string.IsNullOrWhiteSpace(Configuration.Endpoint)
                    ? FoundryResourceExplorer.ManagementScope
                    : FoundryEndpoint.CognitiveServicesScope;
                var context = new TokenRequestContext(new[] { scope });
                var credential = GetCredential();
                try
                {
                    // Silent attempt first: with DisableAutomaticAuthentication set, the
                    // interactive credential throws AuthenticationRequiredException instead of
                    // opening a browser. Only that case in EntraInteractive mode is swallowed
                    // here; any other failure goes to the outer catches, so the steps below run
                    // only in interactive mode.
                    await credential.GetTokenAsync(context, cancellationToken);
                    IsSignedIn = true;
                    return SignedIn();
                }
                catch (AuthenticationRequiredException) when (Configuration.AuthMode == AiChatAuthMode.EntraInteractive)
                {
                }

                // Runs before the non-interactive return, so even a background sign-in check
                // reports a wrong Tenant Id.
                var tenantProblem = await ValidateTenantAsync(cancellationToken);
                if (tenantProblem != null)
                {
                    return new AiSignInResult { Status = AiSignInStatus.TenantNotFound, Error = tenantProblem };
                }
                // A silent caller gets RequiresInteraction and can retry later with interactive
                // set to true.
                if (!interactive)
                {
                    return new AiSignInResult { Status = AiSignInStatus.RequiresInteraction };
                }

                // Deadline: an abandoned browser flow resolves as Failed
                // instead of waiting forever.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The linked source also cancels when the caller cancels. The filter below tells
                // the two apart: a caller cancel goes on to the outer Cancelled branch, and only
                // the deadline becomes Failed with the timeout text.
                timeout.CancelAfter(s_interactiveTimeout);
                try
                {
                    await AuthenticateInteractiveAsync(context, timeout.Token);
                    return SignedIn();
                }
                catch (Exception) when (timeout.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
                {
                    return new AiSignInResult { Status = AiSignInStatus.Failed, Error = SignInTimeoutMessage };
                }
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
                // Any exception seen after the caller cancelled is reported as Cancelled,
                // whichever step threw it.
                return new AiSignInResult { Status = AiSignInStatus.Cancelled, Error = "Sign-in was cancelled." };
            }
            catch (Exception e)
            {
                return Failed(e);
            }
        }

        /// <summary>
        /// Account is null in service principal modes and when the silent token came from a cache
        /// with no record in memory.
        /// </summary>
        private AiSignInResult SignedIn() =>
            new AiSignInResult
            {
                Status = AiSignInStatus.SignedIn,
                Account = m_authenticationRecord?.Username
            };

        /// <summary>
        /// Checks run in this order: the two tenant AADSTS codes first, then a known Entra message,
        /// then raw text for anything that is not Forbidden. Only errors that the classifier marks
        /// as Forbidden get the Forbidden status and its user message.
        /// </summary>
        private AiSignInResult Failed(Exception ex)
        {
            // Azure.Identity wraps the sign-in service's answer (with its AADSTS code) in the inner
            // exception, so both messages are read.
            var message = ex.InnerException is null ? ex.Message : ex.Message + " " + ex.InnerException.Message;

            // Tenant not found or invalid: name the fix.
            if (message.Contains("AADSTS90002") || message.Contains("AADSTS900023"))
            {
                return new AiSignInResult { Status = AiSignInStatus.TenantNotFound, Error = TenantNotFoundMessage };
            }
            var entraMessage = AiAuthErrorClassifier.GetEntraMessage(message);
            if (entraMessage != null)
            {
                return new AiSignInResult
                {
                    Status = AiSignInStatus.Failed,
                    Error = entraMessage + "\n\nDetails: " + AiAuthErrorClassifier.GetProviderDetail(ex)
                };
            }
            // Non-Forbidden errors without a known Entra message show the combined outer and inner
            // message unchanged.
            if (AiAuthErrorClassifier.Classify(ex) != AiAuthErrorKind.Forbidden)
            {
                return new AiSignInResult { Status = AiSignInStatus.Failed, Error = message };
            }
            return new AiSignInResult
            {
                Status = AiSignInStatus.Forbidden,
                Error = AiAuthErrorClassifier.GetUserMessage(ex)
            };
        }

        /// <summary>
        /// Checks if the configured tenant exists before the browser opens, so a
        /// bad Tenant Id is reported as a sign-in problem instead of only a
        /// Microsoft error page. Returns null when the tenant exists, or when it
        /// cannot be checked here (offline, well-known tenant); the browser flow
        /// then reports the problem as before.
        /// </summary>
        private async Task<string> ValidateTenantAsync(CancellationToken cancellationToken)
        {
            // A blank tenant and the three shared multi-tenant aliases do not name one tenant, so
            // there is nothing to look up.
            var tenant = Configuration.TenantId;
            if (string.IsNullOrWhiteSpace(tenant) || tenant == "common" || tenant == "organizations" || tenant == "consumers")
            {
                return null;
            }
            // Escaping keeps a Tenant Id with slashes or spaces inside one path segment, so it
            // yields a lookup failure instead of a different URL.
            var url = "https://login.microsoftonline.com/" + Uri.EscapeDataString(tenant) + "/v2.0/.well-known/openid-configuration";
            try
            {
                // Only 400 and 404 mean "not found". Any other status, including 5xx, returns null
                // and leaves the judgement to the browser flow.
                using var response = await s_httpClient.GetAsync(url, cancellationToken);
                if (response.StatusCode == System.Net.HttpStatusCode.BadRequest
                    || response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    return TenantNotFoundMessage;
                }
            }
            catch (Exception e) when (e is HttpRequestException
                || (e is OperationCanceledException && !cancellationToken.IsCancellationRequested))
            {
            }
            // Reached on success, on network errors and on HttpClient timeouts; a caller
            // cancellation is not caught here and propagates to SignInAsync.
            return null;
        }

        /// <summary>
        /// Sign out of the connection and clear cached models or tokens.
        /// </summary>
        public void SignOut()
        {
            // Clearing the model and probe caches too stops a different account from seeing a
            // catalog that belongs to the signed-out one.
            lock (m_lock)
            {
                m_credential = null;
                m_authenticationRecord = null;
                m_models.Clear();
                m_probedProtocols.Clear();
                IsSignedIn = false;
            }
            // Runs outside the lock, since it only touches files; a file that is locked or not
            // allowed is left in place without an error.
            DeletePersistedSignIn();
        }

        /// <summary>
        /// Deletes the persisted sign-in: the account record and the token
        /// cache files. Needs no connection settings.
        /// </summary>
        public static void DeletePersistedSignIn()
        {
            TryDelete(s_recordFilePath);
            var cacheDirectory = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ".IdentityService");
            if (!System.IO.Directory.Exists(cacheDirectory))
            {
                return;
            }
            // The search pattern also matches names such as TokenCacheName followed by other
            // letters. The check below keeps only the exact name and dotted variants, and its
            // literal prefix repeats TokenCacheName, so both must change together.
            foreach (var file in System.IO.Directory.EnumerateFiles(cacheDirectory, TokenCacheName + "*"))
            {
                var name = System.IO.Path.GetFileName(file);
                // Only the cache file "ToadChat" itself and its "ToadChat.<suffix>" variants.
                if (name.Equals(TokenCacheName, StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("ToadChat.", StringComparison.OrdinalIgnoreCase))
                {
                    TryDelete(file);
                }
            }
        }

        private static void TryDelete(string path)
        {
            // Deleting a missing file does not throw, so a second sign-out is harmless; IO and
            // access errors are ignored.
            try { System.IO.File.Delete(path); }
            catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException) { }
        }

        // Resource explorer (ARM)

        public Task<IReadOnlyList<AiFoundryListItem>> ListSubscriptionsAsync(CancellationToken cancellationToken) =>
            FoundryResourceExplorer.ListSubscriptionsAsync(GetManagementCredential(), cancellationToken);

        /// <summary>
        /// All three listings need a token-credential mode; GetManagementCredential throws
        /// NotSupportedException otherwise.
        /// </summary>
        public Task<IReadOnlyList<AiFoundryListItem>> ListResourcesAsync(string subscriptionId, CancellationToken cancellationToken) =>
            FoundryResourceExplorer.ListResourcesAsync(GetManagementCredential(), subscriptionId, cancellationToken);

        public Task<IReadOnlyList<AiFoundryListItem>> ListProjectsAsync(string resourceId, CancellationToken cancellationToken) =>
            FoundryResourceExplorer.ListProjectsAsync(GetManagementCredential(), resourceId, cancellationToken);

        /// <summary>
        /// Sets the selected model provider project from an ARM project resource
        /// id and clears the model cache and protocol probes so the next models
        /// query reloads the catalog. Returns true when the selection changed.
        /// </summary>
        public async Task<bool> SelectProjectAsync(string projectId, CancellationToken cancellationToken)
        {
            // The endpoint is fetched before taking the lock, because the lock cannot be held
            // across an await.
            var endpoint = await FoundryResourceExplorer
                .GetProjectEndpointAsync(GetManagementCredential(), projectId, cancellationToken);
            lock (m_lock)
            {
                // ProjectEndpoint is already normalized, so the new endpoint is trimmed of its
                // trailing slash before the compare; choosing the same project again keeps both
                // caches.
                if (string.Equals(ProjectEndpoint, endpoint.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                // This changes the shared configuration object. Later sign-ins then ask for the
                // data-plane scope, and HasSameAuthSettings compares against the new endpoint.
                Configuration.Endpoint = endpoint;
                m_models.Clear();
                m_probedProtocols.Clear();
                return true;
            }
        }

        /// <summary>
        /// Throws NotSupportedException instead of returning null, so callers get a clear message
        /// in place of a null credential.
        /// </summary>
        private TokenCredential GetManagementCredential()
        {
            if (!UsesTokenCredential)
            {
                throw new NotSupportedException(
                    "Listing subscriptions, resources and projects requires AzureAiFoundry with an Entra or service principal auth mode.");
            }
            return GetCredential();
        }

        public async Task<IReadOnlyList<AiFoundryModelInfo>> ListModelsAsync(
            CancellationToken cancellationToken)
        {
            // Metadata for the UI picker and a name -> protocol cache. Model
            // deployments whose protocol cannot be determined are left out.
            var project = CreateProjectClient();
            // Collected outside the lock because the loop awaits paging and probes.
            var modelsInProject = new List<AiFoundryModelInfo>();

            // Deployments that are not ModelDeployment are skipped. Non-chat models are still
            // listed, marked Unsupported; only a chat model whose probe failed is left out.
            await foreach (var deployment in project.Deployments.GetDeploymentsAsync(cancellationToken: cancellationToken))
            {
                if (deployment is not ModelDeployment modelDeployment)
                {
                    continue;
                }
                var protocol = await GetListedProtocolAsync(modelDeployment, cancellationToken);
                if (protocol == null)
                {
                    continue;
                }
                modelsInProject.Add(ToModelInfo(modelDeployment, protocol.Value));
            }

            // The cache is replaced in one locked step, so readers see either the old catalog or
            // the new one, never a partial list.
            lock (m_lock)
            {
                m_models.Clear();
                foreach (var info in modelsInProject)
                {
                    m_models[info.DeploymentName] = info;
                }
            }

            // Returns a new list sorted by name, ignoring case; the cache keeps no order.
            return modelsInProject.OrderBy(m => m.DeploymentName, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Per-session protocol probes, keyed by deployment name; they are not
        /// persisted, so a restart probes again.
        /// </summary>
        private readonly Dictionary<string, ModelProtocol> m_probedProtocols =
            new Dictionary<string, ModelProtocol>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Resolves a deployment name to the protocol needed to call it
        /// (Chat Completions or Responses). Entries the project listing does not
        /// cover are probed once per session.
        /// </summary>
        public async Task<ModelProtocol> ResolveModelAsync(
            string deploymentName,
            CancellationToken cancellationToken = default)
        {
            // Cache first; the whole project is listed only on a miss, and only when a project and
            // token credential exist.
            var info = TryGetCachedModel(deploymentName);
            bool listed = false;
            // A 403 on listing leaves listed false, so an unknown name falls through to a probe
            // instead of throwing KeyNotFoundException.
            if (info == null && CanQueryProject)
            {
                try
                {
                    await ListModelsAsync(cancellationToken);
                    listed = true;
                    info = TryGetCachedModel(deploymentName);
                }
                catch (System.ClientModel.ClientResultException e) when (e.Status == 403)
                {
                    // No permission to list the project, for example with the
                    // generic AI User role
                }
            }

            // Listed metadata wins over an earlier probe result, which wins over a new probe. A
            // new probe is stored in m_probedProtocols, so later calls skip it.
            var protocol = info?.Protocol
                ?? TryGetProbedProtocol(deploymentName)
                ?? await ProbeProtocolAsync(deploymentName, cancellationToken);
            // Example: a listing succeeded, "my-chat" is not in it, and the probe returns
            // Unsupported, so the name is reported as missing from this project. With listing
            // denied, the same case returns Unsupported instead.
            if (info == null && protocol == ModelProtocol.Unsupported && listed)
            {
                throw new KeyNotFoundException(
                    $"Deployment '{deploymentName}' was not found in Foundry project '{ProjectEndpoint}'. Pick a deployment from the model list for this project.");
            }
            return protocol;
        }

        /// <summary>
        /// Same conditions that CreateProjectClient checks, so ResolveModelAsync never hits its
        /// NotSupportedException.
        /// </summary>
        private bool CanQueryProject => UsesTokenCredential && ProjectEndpoint != null;

        /// <summary>
        /// Listed deployments are classified from metadata. Chat models whose
        /// protocol the metadata does not give get a runtime probe, once per
        /// session; a failed probe leaves the deployment out.
        /// </summary>
        private async Task<ModelProtocol?> GetListedProtocolAsync(
            ModelDeployment deployment, CancellationToken cancellationToken)
        {
            // Non-chat deployments are kept in the list but marked Unsupported, without a probe.
            if (!AiProtocolResolver.IsChatModel(deployment.Capabilities))
            {
                return ModelProtocol.Unsupported;
            }
            // Metadata is tried first; a probe result from earlier in the session avoids a second
            // network probe.
            var protocol = AiProtocolResolver.ProtocolFromMetadata(deployment.ModelPublisher, deployment.ModelName)
                ?? TryGetProbedProtocol(deployment.Name);
            if (protocol != null)
            {
                return protocol;
            }
            // Probe failures hide only this deployment. Cancellation and AiAuthRequiredException
            // escape and abort the whole listing, since every other probe would fail the same way.
            try
            {
                return await ProbeProtocolAsync(deployment.Name, cancellationToken);
            }
            catch (Exception e) when (e is not OperationCanceledException and not AiAuthRequiredException)
            {
                return null;
            }
        }

        /// <summary>
        /// The probe runs outside the lock, so two calls for one name can both probe; the later
        /// write wins.
        /// </summary>
        private async Task<ModelProtocol> ProbeProtocolAsync(string deploymentName, CancellationToken cancellationToken)
        {
            var protocol = await AiProtocolResolver.ProbeProtocolAsync(this, deploymentName, cancellationToken);
            // Unsupported results are cached too, so a deployment is probed at most once per
            // session unless a caller runs in parallel.
            lock (m_lock)
            {
                m_probedProtocols[deploymentName] = protocol;
            }
            return protocol;
        }

        /// <summary>
        /// Format is the enum name of the protocol, such as its ToString text.
        /// </summary>
        private static AiFoundryModelInfo ToModelInfo(ModelDeployment deployment, ModelProtocol protocol) => new AiFoundryModelInfo
        {
            DeploymentName = deployment.Name,
            ModelName = deployment.ModelName,
            ModelVersion = deployment.ModelVersion,
            Publisher = deployment.ModelPublisher,
            Format = protocol.ToString(),
            Protocol = protocol
        };

        /// <summary>
        /// Each call builds a new client from the current endpoint and credential, so a changed
        /// project or a new sign-in takes effect at once.
        /// </summary>
        private AIProjectClient CreateProjectClient()
        {
            if (!IsFoundry)
            {
                throw new InvalidOperationException("Listing models is only supported when provider type is AzureAiFoundry.");
            }
            if (Configuration.AuthMode == AiChatAuthMode.ApiKey)
            {
                throw new NotSupportedException(
                    "ApiKey authentication is not supported for Foundry model listing. Enter the deployment name manually or use an Entra auth mode.");
            }

            // The message tells API callers how to pick a project: call foundry/projects, then
            // pass a projectId to models.
            var endpoint = ProjectEndpoint
                ?? throw new NotSupportedException("No Foundry project is selected. Pass a projectId from foundry/projects to models.");

            // In the modes left at this point, GetCredential returns a credential, not null.
            return new AIProjectClient(new Uri(endpoint), GetCredential());
        }

        private AiFoundryModelInfo TryGetCachedModel(string deploymentName)
        {
            lock (m_lock)
            {
                // Returns null for unknown names; the comparer ignores case.
                return m_models.GetValueOrDefault(deploymentName);
            }
        }

        private ModelProtocol? TryGetProbedProtocol(string deploymentName)
        {
            lock (m_lock)
            {
                return m_probedProtocols.TryGetValue(deploymentName, out var protocol) ? protocol : null;
            }
        }

        /// <summary>
        /// Called inside m_lock from GetCredential. For interactive mode it reads
        /// m_authenticationRecord as it is at that moment.
        /// </summary>
        private TokenCredential CreateCredential()
        {
            var c = Configuration;
            switch (c.AuthMode)
            {
                case AiChatAuthMode.EntraInteractive:
                    // Passing the saved record lets a restart reuse the cached refresh token for
                    // that account without a browser.
                    var options = new InteractiveBrowserCredentialOptions
                    {
                        // The token cache persistence lets the sign-in survive
                        // process restarts and is reused by every Az client
                        // created with the same credential.
                        TokenCachePersistenceOptions = new TokenCachePersistenceOptions
                        {
                            Name = TokenCacheName
                        },
                        AuthenticationRecord = m_authenticationRecord,
                        DisableAutomaticAuthentication = true
                    };
                    // Blank ids are left unset, so the library's defaults apply instead of an
                    // empty tenant or client id.
                    if (!string.IsNullOrWhiteSpace(c.TenantId))
                    {
                        options.TenantId = c.TenantId;
                    }
                    if (!string.IsNullOrWhiteSpace(c.ClientId))
                    {
                        options.ClientId = c.ClientId;
                    }
                    return new InteractiveBrowserCredential(options);

                case AiChatAuthMode.ServicePrincipalSecret:
                    if (string.IsNullOrWhiteSpace(c.TenantId) || string.IsNullOrWhiteSpace(c.ClientId) || string.IsNullOrWhiteSpace(c.ClientSecret))
                    {
                        throw new InvalidOperationException("Tenant Id, Client Id and Client Secret are all required when Auth Mode is ServicePrincipalSecret.");
                    }
                    // Secrets are used as given; only presence is checked here, and a wrong value
                    // shows up on the first token request.
                    return new ClientSecretCredential(c.TenantId, c.ClientId, c.ClientSecret);

                case AiChatAuthMode.ServicePrincipalCertificate:
                    if (string.IsNullOrWhiteSpace(c.TenantId) || string.IsNullOrWhiteSpace(c.ClientId) || string.IsNullOrWhiteSpace(c.CertificateThumbprint))
                    {
                        throw new InvalidOperationException("Tenant Id, Client Id and Certificate Thumbprint are all required when Auth Mode is ServicePrincipalCertificate.");
                    }
                    // Certificate problems surface now as ArgumentException, from GetCredential
                    // and thus from SignInAsync's Failed path, instead of later during token
                    // requests.
                    var certificate = FindCertificateByThumbprint(c.CertificateThumbprint);
                    return new ClientCertificateCredential(c.TenantId, c.ClientId, certificate);

                default:
                    throw new InvalidOperationException($"AuthMode {c.AuthMode} does not use a token credential.");
            }
        }

        // Persisted account record (restart persistence)

        private static AuthenticationRecord LoadRecord()
        {
            // A missing, unreadable or corrupt record file all count as "no saved account", so the
            // user simply signs in again.
            try
            {
                if (!System.IO.File.Exists(s_recordFilePath))
                {
                    return null;
                }
                using var stream = System.IO.File.OpenRead(s_recordFilePath);
                return AuthenticationRecord.Deserialize(stream);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// File.Create truncates an old record first. Only IO and access errors are ignored; the
        /// in-memory sign-in still holds for this session.
        /// </summary>
        private static void SaveRecord(AuthenticationRecord record)
        {
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(s_recordFilePath));
                using var stream = System.IO.File.Create(s_recordFilePath);
                record.Serialize(stream);
            }
            catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// A cached record is used only when it matches the configured tenant
        /// and app registration.
        /// </summary>
        private AuthenticationRecord MatchingRecord(AuthenticationRecord record)
        {
            // Example: configured tenant GUID A with a record for tenant B returns null, so the
            // stale account is not offered.
            if (record == null || !IsSameId(Configuration.TenantId, record.TenantId)
                || !IsSameId(Configuration.ClientId, record.ClientId))
            {
                return null;
            }
            return record;
        }

        /// <summary>
        /// Entra treats Tenant Id and Client Id as GUIDs case-insensitively,
        /// so different casing of the same GUID is still the same id here.
        /// </summary>
        private static bool IsSameId(string configured, string recorded)
        {
            // A configured value that is not a GUID, such as blank or a domain name, accepts any
            // record. A GUID accepts only a record with the same GUID, in any casing.
            return !Guid.TryParse(configured, out var g1) || (Guid.TryParse(recorded, out var g2) && g1 == g2);
        }

        /// <summary>
        /// Finds the certificate with the configured thumbprint and validates
        /// it, so an expired or keyless certificate fails with a clear
        /// message instead of during sign-in.
        /// </summary>
        internal static System.Security.Cryptography.X509Certificates.X509Certificate2 FindCertificateByThumbprint(string thumbprint)
        {
            // CurrentUser is searched before LocalMachine, so when both hold the thumbprint, the
            // user's copy is used.
            var certificate = FindInStore(
                System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser, thumbprint)
                ?? FindInStore(System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine, thumbprint)
                ?? throw new ArgumentException(
                    "No certificate with thumbprint '" + thumbprint + "' was found in the CurrentUser\\My or LocalMachine\\My certificate store. " +
                    "Import the certificate together with its private key (.pfx) or check the Certificate Thumbprint.");

            try
            {
                // NotAfter and NotBefore are in local time, so they are compared with local now.
                var now = DateTime.Now;
                if (certificate.NotAfter < now)
                {
                    throw new ArgumentException(
                        $"The certificate '{certificate.Subject}' expired on {certificate.NotAfter:yyyy-MM-dd}. " +
                        "Upload a new certificate to the app registration, import it and update the Certificate Thumbprint.");
                }
                if (certificate.NotBefore > now)
                {
                    throw new ArgumentException(
                        $"The certificate '{certificate.Subject}' is not valid before {certificate.NotBefore:yyyy-MM-dd}.");
                }
                // Reading the RSA key proves both that the key exists and that this user can open
                // it; the key object is disposed right away.
                try
                {
                    using var privateKey = certificate.GetRSAPrivateKey();
                    if (privateKey == null)
                    {
                        throw new ArgumentException(
                            "The certificate '" + certificate.Subject + "' has no RSA private key. Import it from a .pfx file that includes the private key.");
                    }
                }
                catch (System.Security.Cryptography.CryptographicException e)
                {
                    throw new ArgumentException(
                        "The private key of certificate '" + certificate.Subject + "' cannot be read by the current user. " +
                        "Ask an administrator to grant read access to the private key, or import the certificate into CurrentUser\\My.", e);
                }
            }
            catch
            {
                // Any validation failure, including the ArgumentExceptions thrown inside this
                // block, disposes the certificate before rethrowing, so the caller never gets an
                // object it must clean up.
                certificate.Dispose();
                throw;
            }
            return certificate;
        }

        private static System.Security.Cryptography.X509Certificates.X509Certificate2 FindInStore(
            System.Security.Cryptography.X509Certificates.StoreLocation location, string thumbprint)
        {
            // Only the My store is searched; OpenExistingOnly keeps a missing store from being
            // created, and a store that cannot be opened counts as no match.
            using var store = new System.Security.Cryptography.X509Certificates.X509Store(
                System.Security.Cryptography.X509Certificates.StoreName.My, location);
            try
            {
                store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.OpenExistingOnly);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                return null;
            }
            var certificates = store.Certificates;
            var matches = certificates.Find(System.Security.Cryptography.X509Certificates.X509FindType.FindByThumbprint, thumbprint, false);
            // Only the first match is kept; the caller owns and must dispose it.
            var found = matches.Count > 0 ? matches[0] : null;
            // Every certificate object from both the store and the match set, except the returned
            // one, is disposed, so no handles are left for the garbage collector.
            foreach (var c in certificates.Concat(matches))
            {
                if (c != found)
                {
                    c.Dispose();
                }
            }
            return found;
        }
    }
}
