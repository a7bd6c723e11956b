using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Sybevel.Engine.Licensing;

namespace Sybevel.App.Services.Feedback;

public enum FeedbackKind
{
    Idea,
    Problem,
    Other,
}

/// <summary>How a send ended; each has its own line on the window.</summary>
public enum FeedbackOutcome
{
    Sent,
    /// <summary>No trial or key on this PC, so nothing was sent.</summary>
    NoKey,
    Offline,
    /// <summary>The server's daily limit.</summary>
    Busy,
    Refused,
    Failed,
}

public interface IFeedbackSender
{
    /// <summary>Never throws: every failure is an outcome.</summary>
    Task<FeedbackOutcome> SendAsync(FeedbackKind kind, string message, ProblemDetails? details);
}

/// <summary>
/// Posts a message to the key server, signed in with this PC's activation (the key's ID when
/// there is a key), so a reply can find its sender.
/// </summary>
public sealed class HttpFeedbackSender : IFeedbackSender
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _client;
    private readonly ILicenseStore _store;
    private readonly string _appVersion;
    private readonly ILogger<HttpFeedbackSender> _logger;

    public HttpFeedbackSender(HttpClient client, ILicenseStore store, string appVersion, ILogger<HttpFeedbackSender> logger)
    {
        _client = client;
        _store = store;
        _appVersion = appVersion;
        _logger = logger;
    }

    public async Task<FeedbackOutcome> SendAsync(FeedbackKind kind, string message, ProblemDetails? details)
    {
        try
        {
            var pro = await _store.GetProTokenAsync().ConfigureAwait(false);
            var token = pro?.ActivationToken ?? (await _store.GetTrialAsync().ConfigureAwait(false))?.ActivationToken;
            if (string.IsNullOrEmpty(token)) return FeedbackOutcome.NoKey;

            var request = new FeedbackRequest(
                pro is null ? null : ShortKey.KeyId(pro.LicenseKey),
                token,
                kind.ToString().ToLowerInvariant(),
                message,
                details is null ? null : new FeedbackDetails(details.Facts.ToDictionary(f => f.Key, f => f.Value), details.Lines),
                _appVersion);
            using var response = await _client.PostAsJsonAsync("feedback", request, Json).ConfigureAwait(false);
            return response.IsSuccessStatusCode ? FeedbackOutcome.Sent
                : response.StatusCode == HttpStatusCode.TooManyRequests ? FeedbackOutcome.Busy
                : (int)response.StatusCode is >= 400 and < 500 ? FeedbackOutcome.Refused
                : FeedbackOutcome.Failed;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            _logger.LogInformation(ex, "Feedback could not reach the server");
            return FeedbackOutcome.Offline;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Feedback send failed");
            return FeedbackOutcome.Failed;
        }
    }

    private sealed record FeedbackRequest(string? KeyId, string Token, string Kind, string Message, FeedbackDetails? Details, string App);

    private sealed record FeedbackDetails(Dictionary<string, string> Facts, string Lines);
}
