namespace Sybevel.App.Controls;

/// <summary>The side of a <see cref="SpeechBubble"/> its tail points out of.</summary>
public enum BubbleTail
{
    Top,
    Left,
}
