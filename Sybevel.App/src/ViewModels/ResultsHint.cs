namespace Sybevel.App.ViewModels;

/// <summary>
/// The one-time pull-through that rides the next arriving answer: once per run, the words
/// above results say where the results are. Once shown, the
/// hint stays on answers with results until an answer without results arrives.
/// A pure state machine — no clock, no UI — so the trigger logic is testable on its own.
/// </summary>
public sealed class ResultsHint
{
    private bool _armed;
    private bool _showing;

    public void Arm() => _armed = true;

    /// <summary>
    /// Returns the reply the view should show — with the hint woven in on the one answer that
    /// earns it — and whether this call was that moment.
    /// </summary>
    public string Decorate(string reply, bool hasResults, out bool justShown)
    {
        justShown = false;

        // A miss turns the hint off but leaves _armed untouched, so an armed hint waits for the
        // next answer with results.
        if (!hasResults)
        {
            _showing = false;
            return reply;
        }

        if (_armed)
        {
            _armed = false; // spent — never fires twice in a run
            _showing = justShown = true;
        }

        // Once shown, the hint is appended to every later answer with results until a miss
        // arrives.
        return _showing ? reply + CompanionLines.ResultsHint : reply;
    }
}
