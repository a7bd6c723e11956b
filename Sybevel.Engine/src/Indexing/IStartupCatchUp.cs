namespace Sybevel.Engine.Indexing;

/// <summary>
/// Startup catch-up hook.
/// </summary>
public interface IStartupCatchUp
{
    /// <summary>Runs the catch-up over the known folders.</summary>
    Task<int> RunAsync(CancellationToken ct = default);

    /// <summary>
    /// Runs the same catch-up for a single root folder.
    /// </summary>
    Task<int> RunAsync(string root, CancellationToken ct = default);
}
