/*
 * Implements dense search by returning an already completed task that holds an empty hit list,
 * ignoring every argument.
 */
namespace Sybevel.Engine.Search;

public sealed class NoOpDenseSearch : IDenseSearch
{
    public Task<IReadOnlyList<ChunkHit>> SearchAsync(string query, int limit, string? scopePath = null, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<ChunkHit>>(Array.Empty<ChunkHit>());
}
