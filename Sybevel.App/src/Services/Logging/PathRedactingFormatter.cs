using System.IO;
using Serilog.Formatting;
using Serilog.Events;

namespace Sybevel.App.Services.Logging;

/// <summary>
/// Renders through the inner formatter into a buffer, then redacts the rendered text, so the
/// message, the exception block and the exception message are scrubbed before they reach the
/// file writer.
/// </summary>
public sealed class PathRedactingFormatter : ITextFormatter
{
    private readonly ITextFormatter _inner;

    public PathRedactingFormatter(ITextFormatter inner) => _inner = inner;

    public void Format(LogEvent logEvent, TextWriter output)
    {
        // The buffer uses the output's format provider so the inner formatter renders exactly as
        // it would straight to the file.
        using var buffer = new StringWriter(output.FormatProvider);
        _inner.Format(logEvent, buffer);
        // Redacting the whole rendered text also covers exception messages and stack traces, which
        // the enricher cannot reach.
        output.Write(PathRedactor.Redact(buffer.ToString()));
    }
}
