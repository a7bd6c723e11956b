namespace Sybevel.App.ViewModels;

/// <summary>
/// What the first-run companion says above its orb: a short true
/// line, never a progress percentage lied. Purely a function of what the user asked for and
/// whether any of it is being read yet — the silence at "done" is the payoff for waiting.
/// </summary>
public sealed class FirstRunSpeech
{
    private string _readingLine = CompanionLines.StillReading;

    public FirstRunPhase Phase { get; private set; } = FirstRunPhase.Idle;

    /// <summary>What Indie says above the orb this second.</summary>
    public string Line => Phase switch
    {
        FirstRunPhase.Reading => _readingLine,
        FirstRunPhase.Done => CompanionLines.DoneReading,
        _ => CompanionLines.RestQuestion,
    };

    /// <summary>
    /// Folds in the latest reading state. Returns true when the line Indie says changed — the
    /// caller turns that into a visible note transition (the page never jumps between states).
    /// </summary>
    public bool Update(string? readingLine)
    {
        string before = Line;

        // A null line ends Reading as Done, and leaves Idle or Done as they are. Any non-null line
        // enters Reading from every phase, including Done.
        Phase = readingLine is not null ? FirstRunPhase.Reading
            : Phase == FirstRunPhase.Reading ? FirstRunPhase.Done
            : Phase;
        if (readingLine is not null) _readingLine = readingLine;

        // Comparing the words, not the phase, also reports a change when a new reading text
        // arrives while already Reading.
        return Line != before;
    }

    /// <summary>Done lingers only a moment, then goes. True when that moment just passed.</summary>
    public bool Expire()
    {
        // Only Done expires. Idle and Reading are left alone.
        if (Phase != FirstRunPhase.Done) return false;
        Phase = FirstRunPhase.Idle;
        return true;
    }
}
