using Avalonia.Media;
using Avalonia.Platform;

namespace Sybevel.App.Services.Thumbnails;

/// <summary>A picture of a document drawn by something that knows its format.</summary>
public interface IThumbnailService
{
    /// <summary>Null when there is none; the pane then shows the type icon.</summary>
    Task<IImage?> GetAsync(string path, int sizePx, CancellationToken ct);
}

/// <summary>Tightly packed BGRA rows, top row first.</summary>
public sealed record ThumbnailPixels(byte[] Bgra, int Width, int Height, AlphaFormat Alpha);
