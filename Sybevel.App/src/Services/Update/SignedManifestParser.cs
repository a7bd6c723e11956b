using System.Buffers.Text;
using System.Linq;
using System.Text.Json;

namespace Sybevel.App.Services.Update
{
    /// <summary>
    /// Parses the signed <c>latest.json</c> envelope and decides what it means for the running
    /// client. Pure (no I/O, no clock): the caller passes the running version and the
    /// URL it fetched from, so the whole decision table is testable without a network.
    ///
    /// <para>The envelope is <c>{ "payload": "&lt;base64url of exact manifest bytes&gt;", "sig": "&lt;base64url signature&gt;" }</c>.
    /// The signature is checked over the decoded payload bytes exactly as received, before the
    /// inner document is deserialized.</para>
    /// </summary>
    public sealed class SignedManifestParser
    {
        private UpdateSignatureVerifier _verifier;

        public SignedManifestParser(UpdateSignatureVerifier verifier)
        {
            _verifier = verifier;
        }

        public UpdateCheckResult Parse(string json, string manifestUrl, Version current)
        {
            try
            {
                // A JSON body of null deserializes to a null envelope, and the null-conditional
                // check below handles it.
                var envelope = JsonSerializer.Deserialize<SignedManifestEnvelope>(json, Json);

                if (string.IsNullOrEmpty(envelope?.Payload) || string.IsNullOrEmpty(envelope.Sig))
                {
                    return UpdateCheckResult.Unreachable("latest.json is not a signed manifest.");
                }

                // Invalid base64url throws FormatException here, which the catch below turns into
                // Unreachable.
                var payloadBytes = Base64Url.DecodeFromChars(envelope.Payload.AsSpan());
                var sigBytes = Base64Url.DecodeFromChars(envelope.Sig.AsSpan());
                if (!_verifier.IsSigned(payloadBytes, sigBytes))
                {
                    return UpdateCheckResult.Unreachable("latest.json signature did not verify.");
                }

                // Only now is the inner document trusted enough to look at.
                var manifest = JsonSerializer.Deserialize<UpdateManifest>(payloadBytes, Json);
                // The version string must parse, or the result is Unreachable rather than a guess
                // at up to date.
                if (manifest is null || !UpdateVersions.TryParse(manifest.Version, out var remote))
                {
                    return UpdateCheckResult.Unreachable("Signed manifest has no usable version.");
                }

                // Missing, wrong-length, or non-hex hash is a malformed manifest, not a clean
                // "up to date" or "available" answer: never hand an unverifiable installer to apply.
                if (!IsSha256Hex(manifest.Sha256))
                {
                    return UpdateCheckResult.Unreachable("Signed manifest has no valid sha256.");
                }

                // The download URL is taken from a signed document, but it is still a field the
                // client acts on. Keep it on the same scheme and host as the manifest.
                if (!IsHttpUrl(manifest.Url, out var downloadUrl)
                    || !IsHttpUrl(manifestUrl, out var manifestUri)
                    || downloadUrl!.Scheme != manifestUri!.Scheme
                    || !string.Equals(downloadUrl.Host, manifestUri.Host, StringComparison.OrdinalIgnoreCase))
                {
                    return UpdateCheckResult.Unreachable(
                        $"Download URL '{manifest.Url}' is not on the manifest host.");
                }

                var normalizedCurrent = UpdateVersions.Normalize(current);
                // Only a strictly greater remote version is offered. An equal remote version
                // reports UpToDate.
                return remote > normalizedCurrent
                    ? UpdateCheckResult.Available(new UpdateInfo(
                        remote,
                        downloadUrl.AbsoluteUri,
                        manifest.Sha256.Trim().ToLowerInvariant(),
                        manifest.Notes))
                    : UpdateCheckResult.UpToDate;
            }
            catch (Exception ex) when (ex is JsonException or FormatException)
            {
                // Includes a payload or signature that is not valid base64url: a malformed
                // envelope must fail closed through the same path as a bad signature.
                return UpdateCheckResult.Unreachable($"latest.json is malformed: {ex.Message}");
            }
        }

        internal static bool IsHttpUrl(string? url, out Uri? parsed)
        {
            // TryCreate returns false for null, so a missing url field fails this check.
            return Uri.TryCreate(url, UriKind.Absolute, out parsed)
                && (parsed.Scheme == Uri.UriSchemeHttp || parsed.Scheme == Uri.UriSchemeHttps);
        }

        private static bool IsSha256Hex(string? value)
        {
            var trimmed = value?.Trim();
            // The comparison is false when value is null. Surrounding whitespace is allowed, so 64
            // hex digits with padding still pass.
            return trimmed?.Length == 64 && trimmed.All(Uri.IsHexDigit);
        }

        /// <summary>
        /// Matching ignores case, so "Payload", "SIG" or "Sha256" in any casing bind to the model.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
        };
    }
}
