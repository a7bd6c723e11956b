using System.Globalization;
using System.IO;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;

namespace Sybevel.App.Services.Logging;

/// <summary>Builds the application logger: console plus a daily, size-capped rolling file, and masks document paths when the build calls for it.</summary>
public static class AppLogger
{
    /// <summary>
    /// File line layout with millisecond timestamps and a three-letter level. The console uses its
    /// own shorter template below.
    /// </summary>
    internal const string OutputTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}";

    /// <param name="redactPaths">True for a shipped build: the file then carries no document path, folder path or user profile name.</param>
    public static Logger Create(string logsDirectory, bool redactPaths)
    {
        // Invariant culture renders dates and numbers in the file the same way whatever the user's
        // locale.
        var formatter = new MessageTemplateTextFormatter(OutputTemplate, CultureInfo.InvariantCulture);

        var config = new LoggerConfiguration()
            .MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}",
                formatProvider: CultureInfo.InvariantCulture);

        // Only the file output is redacted; the console keeps the plain formatter.
        ITextFormatter fileFormatter = redactPaths ? new PathRedactingFormatter(formatter) : formatter;

        // Serilog inserts the date after "sybevel-" for each daily file. shared: true lets more
        // than one process append to the same file.
        config = config.WriteTo.File(
            fileFormatter,
            path: Path.Combine(logsDirectory, "sybevel-.log"),
            rollingInterval: RollingInterval.Day,
            fileSizeLimitBytes: 1024L * 1024 * 1024,   // a runaway loop can't fill the disk
            shared: true,
            retainedFileCountLimit: 14);               // two weeks of daily files

        // Enrichers run on every event before any sink, so this masks path-like properties for the
        // console as well as the file.
        if (redactPaths)
            config = config.Enrich.With<PathRedactingEnricher>();

        return config.CreateLogger();
    }
}
