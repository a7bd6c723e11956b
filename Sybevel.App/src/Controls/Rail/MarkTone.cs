namespace Sybevel.App.Controls.Rail;

/// <summary>How strongly a rail strip mark is inked under the peek lens.</summary>
public enum MarkTone
{
    Rest,
    Ink2,
    Ink,
}
