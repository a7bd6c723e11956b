namespace Sybevel.App.ViewModels;

/// <summary>
/// A stretch of a file's text shown in the result pane, with a label saying
/// where in the file it stands.
/// </summary>
public sealed record Passage(string Where, string Text)
{
    /// <summary>
    /// False for an empty label, which is how a passage with no place to name is told apart.
    /// </summary>
    public bool HasWhere => Where.Length > 0;
}
