using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Sybevel.App.Services;
using Sybevel.App.Services.Licensing;
using Sybevel.Engine.Licensing;

namespace Sybevel.App.ViewModels;

/// <summary>
/// View model for the "Your license" card in Settings — the former Activation screen. Shows what
/// the customer holds and offers the key behind it.
/// </summary>
public sealed partial class ActivationViewModel : ObservableObject
{
    private readonly ILicenseState _state;
    private readonly Func<string, Task> _copy;
    private readonly ILogger<ActivationViewModel> _logger;
    private int _copyGeneration;

    /// <summary>How long the "Copied" confirmation shows — the old card's value, long enough to notice.</summary>
    private static readonly TimeSpan CopiedFor = TimeSpan.FromSeconds(1.5);

    // Which state the customer holds — the card's colour lives on these.
    [ObservableProperty] private bool _isPro;
    [ObservableProperty] private bool _isTrial;
    [ObservableProperty] private bool _isFree;

    // The card's words — the states' stated differences worked out once, in LicenseLabels.
    [ObservableProperty] private string _tierLabel = "";
    [ObservableProperty] private string _headline = "";
    [ObservableProperty] private string _explainer = "";
    [ObservableProperty] private string _offerTitle = "";

    /// <summary>How spent the trial is, 0..1 — the gauge's value. Zero unless on trial.</summary>
    [ObservableProperty] private double _trialUsed;

    /// <summary>The snapshot last shown on the card.</summary>
    [ObservableProperty] private LicenseSnapshot _snapshot = new(
        Tier: LicenseTier.Free, TrialDaysRemaining: 0, IsProUnlocked: false,
        InRefundWindow: false, TrialConsumed: false, Key: null);

    /// <summary>The key view/model, reused where the key is acted on elsewhere.</summary>
    public KeyEntryViewModel KeyEntry { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(DisplayKey), nameof(RevealLabel))]
    private bool _isKeyShown;

    /// <summary>The key for display — masked until the eye asks to see it.</summary>
    public string DisplayKey => IsKeyShown ? Key : Mask(Key);
    public string RevealLabel => IsKeyShown ? "Hide" : "Show";

    [RelayCommand]
    private void ToggleKey() => IsKeyShown = !IsKeyShown;

    /// <summary>Hides the key again — the view calls this when the program loses focus.</summary>
    public void HideKey() => IsKeyShown = false;

    /// <summary>Keeps everything up to the first dash and the last four characters; letters and
    /// digits in between become dots. Keys of four characters or fewer are shown unmasked.</summary>
    internal static string Mask(string key)
    {
        // The last four characters are never masked, because the loop stops at this count. For
        // example, "ABCD-EFGH-IJKL" (14 characters) gives 10, so indices 5 to 9 are checked and
        // the result is "ABCD-••••-IJKL".
        var dots = key.Length - 4;
        if (dots <= 0) return key;
        // IndexOf gives -1 when there is no dash, so masking then starts at the first character.
        int start = key.IndexOf('-') + 1;
        if (start <= 0) start = 0; // no shape to preserve
        var chars = key.ToCharArray();
        for (int i = start; i < dots; i++)
            if (char.IsLetterOrDigit(chars[i]))
                chars[i] = '•'; // the dashes keep the key's shape on screen
        return new string(chars);
    }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CopyKeyCommand)),
     NotifyPropertyChangedFor(nameof(HasKey), nameof(DisplayKey))]
    private string _key = "";

    [ObservableProperty] private string _copyLabel = "Copy";

    public ActivationViewModel(ILicenseState state, KeyEntryViewModel keyEntry,
        Action<Action> postToUi, ILogger<ActivationViewModel> logger)
        : this(state, keyEntry, postToUi, ClipboardText.SetAsync, logger) { }

    internal ActivationViewModel(ILicenseState state, KeyEntryViewModel keyEntry,
        Action<Action> postToUi, Func<string, Task> copy, ILogger<ActivationViewModel> logger)
    {
        _state = state;
        _copy = copy;
        _logger = logger;
        KeyEntry = keyEntry;

        // The card is filled before subscribing, so it never shows empty while waiting for a first
        // change.
        Show(state.Current);

        // Re-read on any state change — another VM may have activated (the key → LicenseState bridge).
        state.Changed += (_, _) => postToUi(() => Show(_state.Current));
    }

    public bool HasKey => Key.Length > 0;

    /// <summary>Refreshes the display from the store. Fails soft — a read error leaves the card as it was.</summary>
    public async Task RefreshAsync()
    {
        try
        {
            var snapshot = await _state.RefreshAsync();
            Show(snapshot);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Failed to read license snapshot for the activation card");
        }
    }

    [RelayCommand(CanExecute = nameof(HasKey))]
    private async Task CopyKeyAsync()
    {
        try
        {
            // Clipboard before feedback — the label says "Copied" only once it truly is.
            await _copy(Key);
        }
        catch (InvalidOperationException)
        {
            // No clipboard — say nothing; the words and the key stay for typing out.
            return;
        }

        // Each copy takes a new generation, so only the latest copy's delay puts "Copy" back.
        // Copying again 1 second after a first copy keeps "Copied" showing for a full 1.5 seconds
        // from the second copy.
        int generation = ++_copyGeneration;
        CopyLabel = "Copied";
        await Task.Delay(CopiedFor);
        if (generation == _copyGeneration)
            CopyLabel = "Copy";
    }

    private void Show(LicenseSnapshot snapshot)
    {
        IsPro = snapshot.Tier == LicenseTier.Pro;
        IsTrial = snapshot.Tier == LicenseTier.Trial;
        IsFree = snapshot.Tier == LicenseTier.Free;
        TierLabel = LicenseLabels.CardLabel(snapshot);
        Headline = LicenseLabels.Headline(snapshot);
        Explainer = LicenseLabels.Explainer(snapshot);
        OfferTitle = LicenseLabels.OfferTitle(snapshot);

        // 30 days is the full trial — the gauge fills as the trial is spent.
        TrialUsed = IsTrial
            ? Math.Clamp(1.0 - snapshot.TrialDaysRemaining / 30.0, 0, 1)
            : 0;

        Snapshot = snapshot;
        // Only Pro exposes a key. Trial and Free get an empty key, which makes HasKey false and
        // disables CopyKeyCommand.
        Key = IsPro ? snapshot.Key ?? "" : "";
        KeyEntry.Sync(snapshot);
    }
}
