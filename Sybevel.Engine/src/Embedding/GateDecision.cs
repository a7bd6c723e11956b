namespace Sybevel.Engine.Embedding;

/// <summary>Whether the semantic part runs: only with a loaded model and an unlocked licence.</summary>
public readonly record struct GateDecision(bool UseNoOps)
{
    public static GateDecision Resolve(bool modelLoaded, bool proUnlocked) => new(!(modelLoaded && proUnlocked));
}
