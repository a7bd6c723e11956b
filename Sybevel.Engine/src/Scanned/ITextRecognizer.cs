namespace Sybevel.Engine.Scanned;

/// <summary>Recovers text from an image.</summary>
public interface ITextRecognizer : IDisposable
{
    /// <summary>Recognizes the text in <paramref name="page"/>.</summary>
    /// <param name="page">The page image to read.</param>
    /// <param name="minLines">The minimum number of lines expected.</param>
    PageText Read(PageImage page, int minLines = 0);
}
