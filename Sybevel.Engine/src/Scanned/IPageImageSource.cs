namespace Sybevel.Engine.Scanned;

/// <summary>
/// A source of rendered page images.
/// </summary>
public interface IPageImageSource
{
    /// <summary>Whether this source handles the given path.</summary>
    bool CanRead(string path);

    /// <summary>How many pages the file has.</summary>
    Task<int> CountPagesAsync(string path, CancellationToken ct = default);

    /// <summary>Renders one page of the file.</summary>
    Task<PageImage> RenderAsync(string path, int pageNumber, CancellationToken ct = default);
}
