using Microsoft.Extensions.AI;
using Sybevel.Engine.Licensing;

namespace Sybevel.Engine.Embedding;

/// <summary>
/// The embedding gating seam: the model loads lazily on first embedding demand (never at startup),
/// and embedding is available only when the license currently unlocks Pro (every call re-reads
/// LicenseState.Current.IsProUnlocked, so a deactivation flips behaviour without a restart) AND the
/// model actually loaded. Otherwise consumers get keyword-only behaviour. A load failure is
/// announced through LoadFailed.
/// </summary>
public sealed class GatedEmbedder : IBulkEmbedder, IEmbeddingGenerator<string, Embedding<float>>
{
    private readonly ILicenseState _license;
    private readonly Lazy<IBulkEmbedder?> _model;

    public GatedEmbedder(ILicenseState license, Func<IBulkEmbedder?> load)
    {
        _license = license;
        // ExecutionAndPublication runs the load at most once even under concurrent callers, so
        // LoadFailed fires once and a null result is cached with no retry.
        _model = new Lazy<IBulkEmbedder?>(() =>
        {
            var embedder = load();
            if (embedder is null)
                LoadFailed?.Invoke(this, EventArgs.Empty);
            return embedder;
        }, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>True once the model has been attempted and failed to load.</summary>
    public bool HasLoadFailed => _model.IsValueCreated && _model.Value is null;

    /// <summary>Raised once, from whichever embedding call first fails to load the model.</summary>
    public event EventHandler? LoadFailed;

    public bool IsAvailable
    {
        get
        {
            // The licence is checked before _model.Value so an unlicensed process never triggers
            // the model load.
            if (!_license.Current.IsProUnlocked)
                return false;
            return !GateDecision.Resolve(_model.Value is not null, proUnlocked: true).UseNoOps;
        }
    }

    /// <summary>
    /// IsAvailable being true guarantees the model loaded, so the null-forgiving access holds.
    /// </summary>
    public string? ActiveModelId => IsAvailable ? _model.Value!.ActiveModelId : null;

    public int Dimension => OnnxEmbedder.EmbeddingDim;

    /// <summary>
    /// This path checks only for a loaded model, not the licence, and calling it forces the load;
    /// callers gate on IsAvailable.
    /// </summary>
    public float[][] EmbedSync(IReadOnlyList<string> texts) =>
        (_model.Value ?? throw new InvalidOperationException(
            "Embedding is unavailable (keyword-only mode); callers must check IsAvailable first.")).EmbedSync(texts);

    public Task<GeneratedEmbeddings<Embedding<float>>> GenerateAsync(
        IEnumerable<string> values,
        EmbeddingGenerationOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(values);
        // An input that is already a read-only list is used as-is instead of being copied.
        IReadOnlyList<string> inputs = values as IReadOnlyList<string> ?? values.ToList();
        return Task.Run(() => new GeneratedEmbeddings<Embedding<float>>(
            EmbedSync(inputs).Select(v => new Embedding<float>(v))), cancellationToken);
    }

    public object? GetService(Type serviceType, object? serviceKey = null)
    {
        ArgumentNullException.ThrowIfNull(serviceType);
        // Keyed lookups always return null.
        return serviceKey is null && serviceType.IsInstanceOfType(this) ? this : null;
    }

    /// <summary>Disposes the model if it was ever loaded (never triggers a load).</summary>
    public void Dispose()
    {
        // Checking IsValueCreated first keeps Dispose from triggering a model load.
        if (_model.IsValueCreated)
            (_model.Value as IDisposable)?.Dispose();
    }
}
