namespace Sybevel.App.Services;

/// <summary>
/// Builds the "send crash report" link that opens the local mail client with the
/// report prefilled (no mail-sending provider in the app).
/// </summary>
public static class CrashMail
{
    public const string Support = "support@helpdesk.example";

    // Conservative cap across mail clients (Outlook historically ~2000 chars for a
    // mailto URI). Longer reports are cut with a pointer to the clipboard copy.
    private const int MaxUriLength = 2000;

    private const string Nl = "\r\n";

    /// <summary>
    /// CRLF line breaks, as mailto bodies expect.
    /// </summary>
    private const string Ask = "What were you doing when this happened? (optional)" + Nl + Nl + Nl
                               + "--- Report for Sybevel support ---" + Nl;

    /// <summary>Build a mailto URI for the report, truncating the body if it would
    /// exceed the URI limit (user can paste the full report from the clipboard).</summary>
    public static string UriFor(string version, string report)
    {
        var subject = Uri.EscapeDataString($"Sybevel {version} stopped working");

        string Build(string text)
            => $"mailto:{Support}?subject={subject}&body={Uri.EscapeDataString(Ask + text)}";

        var body = report;
        var uri = Build(body);

        // Trim the body by overshoot; escaping expands text, so never trust raw length.
        while (uri.Length > MaxUriLength && body.Length > 0)
        {
            // Each pass cuts half the overshoot, at least 20 chars: a 2600-char URI cuts 300, one
            // at 2010 cuts 20.
            body = body[..Math.Max(0, body.Length - Math.Max(20, (uri.Length - MaxUriLength) / 2))];
            // The cut notice adds length, which the loop rechecks; once body is empty only subject
            // and Ask remain.
            uri = Build(body.Length == 0 ? "" : body + Nl + "(cut short: the full report is on the clipboard)");
        }

        return uri;
    }
}
