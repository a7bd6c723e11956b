using System;
using System.Threading.Tasks;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Sybevel.App.Services.Feedback;

namespace Sybevel.App.ViewModels;

/// <summary>
/// The feedback entry point, as a settings-page card: a message in and back out, from inside search.
///
/// The message goes out through <see cref="IFeedbackSender"/>, and a problem may add a summary of how Sybevel's own
/// checks read the PC.
/// </summary>
public sealed partial class FeedbackViewModel : ObservableObject
{
    public const int MaxMessageChars = 2000;

    private readonly IFeedbackSender _sender;
    private readonly IProblemDetailsSource _details;

    public FeedbackViewModel(IFeedbackSender sender, IProblemDetailsSource details)
    {
        _sender = sender;
        _details = details;
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsIdea), nameof(IsProblem), nameof(IsOther),
        nameof(Placeholder))]
    private FeedbackKind _kind;

    public bool IsIdea { get => Kind == FeedbackKind.Idea; set => Pick(value, FeedbackKind.Idea); }

    public bool IsProblem { get => Kind == FeedbackKind.Problem; set => Pick(value, FeedbackKind.Problem); }

    public bool IsOther { get => Kind == FeedbackKind.Other; set => Pick(value, FeedbackKind.Other); }

    /// <summary>A radio reports unchecked as well as checked — only the one being picked changes the kind.</summary>
    private void Pick(bool picked, FeedbackKind kind)
    {
        if (picked) Kind = kind;
    }

    public string Placeholder => FeedbackLabels.Placeholder(Kind);

    [ObservableProperty] private bool _includeDetails = true;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CharactersLeft), nameof(HasCharactersLeft)),
     NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private string _message = "";

    public string? CharactersLeft => FeedbackLabels.CharactersLeft(Message.Length, MaxMessageChars);

    public bool HasCharactersLeft => CharactersLeft != null;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SendLabel)),
     NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private bool _isSending;

    public string SendLabel => IsSending ? "Sending…" : "Send";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasStatus))]
    private string? _status;

    public bool HasStatus => Status != null;

    /// <summary>A failed send must read as failed — the box keeps its text, so only this styles it.</summary>
    [ObservableProperty] private bool _statusIsProblem;

    partial void OnMessageChanged(string value)
    {
        // Don't blank a status the sender's await raced ahead of: edits made while it's in flight must not eat the
        // outcome the panel is about to show.
        if (!IsSending) Status = null;
    }

    private bool CanSend() => !IsSending && !string.IsNullOrWhiteSpace(Message);

    /// <summary>
    /// A key-down is a send when it's Enter with Ctrl and no other modifier. Plain Enter and any other combination
    /// are typed content and must reach the box. Pure, so the rule is tested without a visual tree.
    /// </summary>
    public static bool IsSendGesture(Key key, KeyModifiers modifiers) =>
        key == Key.Enter && modifiers == KeyModifiers.Control;

    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task SendAsync()
    {
        IsSending = true;
        Status = null;

        // Snapshot taken before any await. It is what gets sent, and what the message is compared
        // with afterwards to spot edits made during the send.
        var sent = Message;

        FeedbackOutcome outcome;

        try
        {
            // Details are gathered only for a problem with IncludeDetails on; otherwise null goes
            // out. A throw while collecting lands in the catch, so the send reads as failed.
            var details = Kind == FeedbackKind.Problem && IncludeDetails
                ? await _details.CollectAsync().ConfigureAwait(true)
                : null;

            outcome = await _sender.SendAsync(Kind, sent, details).ConfigureAwait(true);
        }
        catch (Exception)
        {
            // The sender already settles its own task, so this only guards the unforeseen.
            outcome = FeedbackOutcome.Failed;
        }
        finally
        {
            // Reset on every path, including a throw, so Send can re-enable and the next edit
            // clears the status again.
            IsSending = false;
        }

        // Only a confirmed, untouched message clears the box. A failed send keeps the text so a retry is one click,
        // and one typed WHILE sending survives either outcome.
        if (outcome == FeedbackOutcome.Sent && Message == sent) Message = "";

        // Set after the box is cleared above. With IsSending already false, clearing the message
        // fires OnMessageChanged, which would null a status set any earlier.
        Status = FeedbackLabels.Outcome(outcome);
        // Any outcome other than Sent is styled as a problem.
        StatusIsProblem = outcome != FeedbackOutcome.Sent;
    }
}
