namespace Sybevel.App.ViewModels;

/// <summary>Where the first-run companion line stands: nothing asked yet, reading, or just done.</summary>
public enum FirstRunPhase
{
    Idle,
    Reading,
    Done,
}
