namespace Sybevel.Engine;

/// <summary>
/// Engine settings. Every value has a default that works out of the box; the app builds one with
/// <c>Options.Create(new SybevelOptions { … })</c>.
/// </summary>
public sealed class SybevelOptions
{
    /// <summary>Where the database lives; null means <see cref="AppPaths.DataDirectory"/>.</summary>
    public string? DataDirectory { get; set; }

    /// <summary>Where the trial marker lives; null means <see cref="AppPaths.MachineMarkerDirectory"/>.</summary>
    public string? MachineMarkerDirectory { get; set; }

    /// <summary>Model folder; a relative path is taken from the app's own folder.</summary>
    public string ModelsDirectory { get; set; } = "models";

    /// <summary>The embedding model's folder name under <see cref="ModelsDirectory"/>, and the id stored with the vectors.</summary>
    public string EmbeddingModelId { get; set; } = "arctic-embed-xs";

    public string EmbeddingOnnxFilename { get; set; } = "model.onnx";

    public string EmbeddingOnnxFilenameDml { get; set; } = "model.onnx";

    /// <summary>"cpu" (the default when null) or "dml".</summary>
    public string? EmbeddingExecutionProvider { get; set; }

    public int EmbeddingDmlDeviceId { get; set; }

    public int IndexingBatchSize { get; set; } = 64;

    public FileSizeLimits MaxFileSizeMB { get; set; } = new();

    /// <summary>Parse workers; null or 0 and below picks a count from the machine.</summary>
    public int? MaxParallelism { get; set; }

    /// <summary>Writes one CSV of per-file timings per scan beside the database.</summary>
    public bool WritePerfLog { get; set; }
}

/// <summary>Largest file, in megabytes, that is read for each kind of document.</summary>
public sealed class FileSizeLimits
{
    public double Pdf { get; set; } = 200;
    public double Office { get; set; } = 100;
    public double Picture { get; set; } = 50;
    public double PlainText { get; set; } = 20;
}
