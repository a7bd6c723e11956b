using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Sybevel.Engine.Licensing;

/// <summary>
/// Online validation against the license server, which holds the signing key
/// server-side.
///
/// Anything a client can verify, a modified client can skip. So validation is
/// server-adjudicated: the key goes up and the server's answer comes back as a
/// signed session token. Nothing in the key format makes a decision here; the
/// whole format is opaque to this code.
/// </summary>
public sealed class HttpLicenseValidator(
    HttpClient http,
    string appVersion,
    ILogger<HttpLicenseValidator> log) : ILicenseValidator
{
    /// <summary>The live endpoint.</summary>
    public const string DefaultServerUrl = "https://keys.license-server.example";

    public const string ServerUrlVariable = "SYBEVEL_KEY_SERVER";

    public const int MaxComponents = 3;

    /// <summary>
    /// How long any one request is allowed to take. Without this a hung
    /// connection would leave the app stuck on "checking" forever, with no
    /// path back.
    /// </summary>
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Web defaults write camelCase names and read them case-insensitively, so ActivateRequest goes
    /// out as key, device, components and app.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public async Task<LicenseValidationResult> ValidateAsync(
        string licenseKey,
        string hardwareId,
        IReadOnlyList<string> components,
        CancellationToken ct = default)
    {
        if (licenseKey.Length == 0)
        {
            return Refused(KeyRefusal.NotValid, "No license key.");
        }

        // An empty list passes this check; only an entry that is present but blank is refused, and
        // no request is sent.
        if (components.Any(c => c.Length == 0))
        {
            // A blank slot is refused here rather than trusted to the server.
            return Refused(KeyRefusal.NotValid, "A hardware component is missing.");
        }

        try
        {
            using var response = await http.PostAsJsonAsync("activate",
                new ActivateRequest(licenseKey, hardwareId, components.ToArray(), appVersion),
                Json, ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                try
                {
                    var err = await response.Content.ReadFromJsonAsync<ErrorReply>(Json, ct).ConfigureAwait(false);
                    // Only the two known codes become specific refusals; any other code, or a body
                    // with no error field, is treated as a malformed key.
                    KeyRefusal refusal = err?.Error switch
                    {
                        "key_revoked" => KeyRefusal.Revoked,
                        "key_already_activated" => KeyRefusal.DeviceLimit,
                        _ => KeyRefusal.NotValid
                    };
                    return Refused(refusal, err?.Error);
                }
                catch (Exception ex) when (ex is JsonException or NotSupportedException)
                {
                    log.LogDebug(ex, "Activation error reply was not JSON.");
                    return Refused(KeyRefusal.NotValid, "Server returned an error.");
                }
            }

            // A 2xx body that isn't JSON raises JsonException, which the outer catch reports as no
            // answer rather than as a refused key.
            var reply = await response.Content.ReadFromJsonAsync<ActivateReply>(Json, ct).ConfigureAwait(false);
            // A success status alone is not an activation: without a token there is no session to
            // hold.
            if (reply is null || string.IsNullOrEmpty(reply.Token))
            {
                return Refused(KeyRefusal.NotValid, "Server accepted the key but sent no session.");
            }

            return new LicenseValidationResult(IsValid: true, Token: reply.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Unreachable, timed out, or answered with something that wasn't
            // JSON. All of it looks the same from here: no answer.
            log.LogDebug(ex, "License validation request failed before the server could rule on the key.");
            // Reason stays null here; the refusal kind alone tells callers the key was never ruled
            // on.
            return new LicenseValidationResult(IsValid: false, Refusal: KeyRefusal.NoInternet);
        }
    }

    public async Task<RecheckOutcome> RecheckAsync(
        string keyId,
        string hardwareId,
        CancellationToken ct = default)
    {
        try
        {
            using var response = await http.PostAsJsonAsync("validate",
                new ValidateRequest(keyId, hardwareId, appVersion), Json, ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                // A non-2xx reply is not a ruling on the key.
                return RecheckOutcome.Unknown;
            }

            var reply = await response.Content.ReadFromJsonAsync<ValidateReply>(Json, ct).ConfigureAwait(false);
            // A null reply or an unrecognised status maps to Unknown, so only an explicit
            // "revoked" can withdraw a session.
            return reply?.Status switch
            {
                "valid" => RecheckOutcome.StillValid,
                "revoked" => RecheckOutcome.Refunded,
                _ => RecheckOutcome.Unknown
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or NotSupportedException
            || (ex is OperationCanceledException && !ct.IsCancellationRequested))
        {
            // The caller's own cancellation is not caught and propagates; a cancellation it didn't
            // request, such as the client timeout, counts as no answer.
            log.LogDebug(ex, "Refund recheck could not get an answer.");
            return RecheckOutcome.Unknown;
        }
    }

    /// <summary>
    /// Builds the handler: outbound traffic that goes through a proxy
    /// authenticates with the machine's own credentials.
    /// </summary>
    public static SocketsHttpHandler CreateHandler() => new()
    {
        DefaultProxyCredentials = System.Net.CredentialCache.DefaultCredentials,
    };

    /// <summary>
    /// The client every caller should use rather than building one of its own.
    /// </summary>
    public static HttpClient CreateClient(string? serverOverride) => new(CreateHandler())
    {
        BaseAddress = ResolveServerUrl(serverOverride),
        // Without this a hung connection would leave the app stuck on
        // "checking" indefinitely, with no way back.
        Timeout = RequestTimeout,
    };

    /// <summary>
    /// Resolves the configured base URL and guarantees a trailing slash, which
    /// is what makes <c>HttpClient.BaseAddress + "activate"</c> resolve the way
    /// it's meant to. Without one it would silently drop the final path segment.
    /// </summary>
    public static Uri ResolveServerUrl(string? serverOverride)
    {
        // The override is used only if it trims to an absolute http or https URI; anything else
        // falls back to DefaultServerUrl.
        var configured = !string.IsNullOrWhiteSpace(serverOverride)
            && Uri.TryCreate(serverOverride.Trim(), UriKind.Absolute, out var u)
            && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp)
                ? u.AbsoluteUri
                : DefaultServerUrl;

        return new Uri(configured.EndsWith('/') ? configured : configured + "/");
    }

    private static LicenseValidationResult Refused(KeyRefusal refusal, string? reason)
        => new(IsValid: false, Reason: reason, Refusal: refusal);

    private sealed record ActivateRequest(string Key, string Device, string[] Components, string App);

    private sealed record ValidateRequest(string KeyId, string Device, string App);

    // Only the fields this client actually reads: System.Text.Json ignores
    // anything else it's sent.

    private sealed record ActivateReply(string Token);

    private sealed record ErrorReply(string Error);

    private sealed record ValidateReply(string Status);
}
