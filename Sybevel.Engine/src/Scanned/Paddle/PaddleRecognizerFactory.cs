using RapidOcrNet;

namespace Sybevel.Engine.Scanned.Paddle;

/// <summary>
/// Builds <see cref="PaddleRecognizer"/>s on the PP-OCRv5 models that ship beside the program
/// (models/v5: detection, line orientation, Latin recognition and its dictionary).
/// </summary>
public sealed class PaddleRecognizerFactory : ITextRecognizerFactory
{
    // The package's own model set names the files relative to the program's folder.
    private static readonly RapidOcrModelSet Models = Rooted(RapidOcrModelSet.PPOCRv5Latin);

    public bool IsAvailable =>
        File.Exists(Models.DetModelPath) && File.Exists(Models.ClsModelPath)
        && File.Exists(Models.RecModelPath) && File.Exists(Models.KeysPath);

    public ITextRecognizer Create() => new PaddleRecognizer(Models);

    private static RapidOcrModelSet Rooted(RapidOcrModelSet set) => set with
    {
        DetModelPath = Path.Combine(AppContext.BaseDirectory, set.DetModelPath),
        ClsModelPath = Path.Combine(AppContext.BaseDirectory, set.ClsModelPath),
        RecModelPath = Path.Combine(AppContext.BaseDirectory, set.RecModelPath),
        KeysPath = Path.Combine(AppContext.BaseDirectory, set.KeysPath),
    };
}
