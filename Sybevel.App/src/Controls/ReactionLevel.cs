namespace Sybevel.App.Controls;

/// <summary>How much a face reacts: On (every reaction), Calm (blink and float only), Off (still).</summary>
public enum ReactionLevel
{
    On,
    Calm,
    Off,
}
