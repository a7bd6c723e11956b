namespace Sybevel.App.Services.Feedback;

/// <summary>
/// The words on the feedback window, in one place so they can be read back
/// and checked.
/// </summary>
public static class FeedbackLabels
{
    /// <summary>
    /// These are consts, so their text is copied into every assembly that uses them. A change needs
    /// those rebuilt too.
    /// </summary>
    public const string Heading = "Send feedback";

    /// <summary>The what-kind section.</summary>
    public const string KindName = "What is it about";

    public const string Idea = "Idea";
    public const string Problem = "Problem";
    public const string Other = "Something else";

    /// <summary>
    /// Says what goes with a message before it is sent.
    /// </summary>
    public const string WhatIsSent =
        "Sent only when you press Send, with your key's ID so I can reply. No files or searches.";

    public const string IncludeDetails = "Include activity records and PC details";

    public const string Send = "Send";

    /// <summary>
    /// Shown while a message is in flight, so a slow line does not look as
    /// though the click had not registered.
    /// </summary>
    public const string Sending = "Sending…";

    public const string Sent = "Sent. Thank you.";

    /// <summary>
    /// NoKey and Refused point to email instead of a retry. The other failures tell the user the
    /// message is kept.
    /// </summary>
    public const string NoKey = "Feedback needs a trial or a key on this PC. Please email support@helpdesk.example.";

    public const string Offline = "Could not connect. Your message is still here.";

    public const string Busy = "That is the limit for today. Your message is still here.";

    public const string Refused = "Could not send this one. Please email it to support@helpdesk.example.";
    public const string Failed = "Could not send. Try again in a moment. Your message is still here.";

    /// <summary>
    /// What the empty box asks for. One question asked of an idea and of a
    /// problem is one question too many.
    /// </summary>
    public static string Placeholder(FeedbackKind kind) => kind switch
    {
        FeedbackKind.Idea => "What would make Sybevel better for you?",
        FeedbackKind.Problem => "What happened, and what did you expect to happen?",
        _ => "Write anything you like.",
    };

    /// <summary>
    /// Any outcome not listed here shows the Failed text.
    /// </summary>
    public static string Outcome(FeedbackOutcome outcome) => outcome switch
    {
        FeedbackOutcome.Sent => Sent,
        FeedbackOutcome.NoKey => NoKey,
        FeedbackOutcome.Offline => Offline,
        FeedbackOutcome.Busy => Busy,
        FeedbackOutcome.Refused => Refused,
        _ => Failed,
    };

    /// <summary>
    /// The count, but only when it can matter: within 200 of the limit.
    /// </summary>
    public static string? CharactersLeft(int used, int max) =>
        max - used > 200 ? null : $"{max - used:N0} characters left";
}
