using System.Net.Http;

using Microsoft.Extensions.Logging;

namespace Sybevel.App.Services.Update
{
    /// <summary>
    /// Production <see cref="IUpdateSource"/>. Fetches the signed release manifest from
    /// <see cref="DefaultManifestUrl"/>, or from a developer override given in the
    /// <see cref="UrlOverrideVariable"/> environment variable.
    /// </summary>
    public sealed class ManifestUpdateSource : IUpdateSource
    {
        internal const string DefaultManifestUrl = "https://dl.updates.example/Sybevel/latest.json";
        internal const string UrlOverrideVariable = "SYBEVEL_UPDATE_URL";
        internal const string UserAgent = "Sybevel-UpdateCheck";
        /// <summary>
        /// A larger manifest makes the send throw, and that counts as one more failed attempt.
        /// </summary>
        private const int MaxManifestBytes = 64 * 1024;

        // Staged per-attempt budgets rather than one long timeout: a short first tier, and the
        // worst case concedes after about 55 seconds in total.
        private static readonly TimeSpan[] AttemptTimeouts =
        {
            TimeSpan.FromSeconds(10),
            TimeSpan.FromSeconds(15),
            TimeSpan.FromSeconds(30),
        };

        // Shared across instances and calls: each call bounds itself with its own per-attempt
        // CancellationTokenSource (see CheckForUpdateAsync), so the client carries no timeout of
        // its own. MaxResponseContentBufferSize caps the size of the manifest.
        private static readonly HttpClient SharedHttp = new HttpClient(new SocketsHttpHandler
        {
            UseCookies = false,
            // Honor the user's proxy with the default credentials.
            DefaultProxyCredentials = System.Net.CredentialCache.DefaultCredentials,
        })
        {
            // Without this, the default 100-second client timeout would also apply on top of each
            // per-attempt token.
            Timeout = System.Threading.Timeout.InfiniteTimeSpan,
            MaxResponseContentBufferSize = MaxManifestBytes,
        };

        private readonly HttpClient _http;
        private readonly UpdateSignatureVerifier _verifier;
        private readonly SignedManifestParser _parser;
        private readonly Version _current;
        private readonly ILogger _logger;

        /// <summary>
        /// The override variable is read once, when the source is built, so later changes to it
        /// have no effect on this instance.
        /// </summary>
        public ManifestUpdateSource(ILogger<ManifestUpdateSource> logger)
            : this(
                SharedHttp,
                new UpdateSignatureVerifier(),
                UpdateVersions.Current,
                ResolveManifestUrl(Environment.GetEnvironmentVariable(UrlOverrideVariable)),
                logger)
        {
        }

        internal ManifestUpdateSource(
            HttpClient http,
            UpdateSignatureVerifier verifier,
            Version current,
            string manifestUrl,
            ILogger logger)
        {
            _http = http;
            _verifier = verifier;
            _parser = new SignedManifestParser(verifier);
            _current = current;
            ManifestUrl = manifestUrl;
            _logger = logger;
        }

        public string ManifestUrl { get; }

        /// <summary>
        /// Resolves the effective manifest URL: a developer override wins, but only if it is a
        /// valid http(s) URL (empty/malformed deliberately falls back rather than half-routing to
        /// a silent dead end).
        /// </summary>
        internal static string ResolveManifestUrl(string? overrideUrl)
        {
            return !string.IsNullOrEmpty(overrideUrl) && SignedManifestParser.IsHttpUrl(overrideUrl, out _)
                ? overrideUrl!
                : DefaultManifestUrl;
        }

        public async Task<UpdateCheckResult> CheckForUpdateAsync(CancellationToken ct)
        {
            if (!_verifier.HasKeys)
            {
                // No public key in this build, so nothing can be trusted over the wire. Fail
                // closed here, before touching the network.
                return UpdateCheckResult.Unreachable("No update public key in this build; updates are off.");
            }

            Exception? lastError = null;
            foreach (var timeout in AttemptTimeouts)
            {
                string json;
                try
                {
                    // The linked source lets either the caller's token or this attempt's deadline
                    // end the request. It is disposed at the end of each pass, so no timer
                    // outlives its attempt.
                    using var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    attempt.CancelAfter(timeout);
                    using var request = new HttpRequestMessage(HttpMethod.Get, ManifestUrl);
                    request.Headers.UserAgent.ParseAdd(UserAgent);
                    request.Headers.Accept.ParseAdd("application/json");
                    using var response = await _http.SendAsync(request, attempt.Token).ConfigureAwait(false);
                    // A non-success status throws here and is retried like a network fault, so a
                    // 404 costs all three attempts.
                    response.EnsureSuccessStatusCode();
                    json = await response.Content.ReadAsStringAsync(attempt.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // The caller cancelling us is not a retry case.
                    throw;
                }
                catch (Exception ex)
                {
                    // Timeout, DNS, reset: the next attempt may get farther.
                    lastError = ex;
                    continue;
                }

                // Parsing sits outside the retry try block. A manifest that arrives but is refused
                // is returned at once, because fetching the same bytes again would give the same
                // answer.
                var result = _parser.Parse(json, ManifestUrl, _current);
                if (result.Status == UpdateCheckStatus.Unreachable)
                {
                    _logger.LogWarning("Update manifest refused: {Problem}", result.Problem);
                }
                return result;
            }

            // This line is reached only after every attempt has failed, so lastError holds the
            // last attempt's exception.
            _logger.LogInformation("Update check could not reach {Url}: {Error}", ManifestUrl, lastError?.Message);
            return UpdateCheckResult.Unreachable($"Could not reach {ManifestUrl}.");
        }
    }
}
