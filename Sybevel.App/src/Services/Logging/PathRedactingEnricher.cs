using System.Linq;
using Serilog.Core;
using Serilog.Events;

namespace Sybevel.App.Services.Logging;

/// <summary>
/// Replaces every string-valued log property that looks like a path with its redacted form,
/// before any sink serialises the event.
/// </summary>
public sealed class PathRedactingEnricher : ILogEventEnricher
{
    /// <summary>
    /// Only string scalars are checked. Structured and sequence values pass through unchanged.
    /// </summary>
    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        // Snapshot first: AddOrUpdateProperty below must not race the enumeration.
        foreach (var (name, value) in logEvent.Properties.ToArray())
        {
            if (value is not ScalarValue { Value: string text } || !PathRedactor.LooksLikePath(text))
                continue;
            // The property is replaced under the same name, so a message template that refers to
            // it renders the marker.
            logEvent.AddOrUpdateProperty(new LogEventProperty(name, new ScalarValue(PathRedactor.RedactValue(text))));
        }
    }
}
