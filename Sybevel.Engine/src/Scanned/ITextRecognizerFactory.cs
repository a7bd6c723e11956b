namespace Sybevel.Engine.Scanned;

/// <summary>
/// Builds recognizers.
/// </summary>
public interface ITextRecognizerFactory
{
    /// <summary>Whether building the engine is possible here.</summary>
    bool IsAvailable { get; }

    /// <summary>Creates a recognizer.</summary>
    ITextRecognizer Create();
}
