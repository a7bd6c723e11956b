using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Sybevel.App.Services;
using Sybevel.App.Services.Licensing;
using Sybevel.Engine.Licensing;

namespace Sybevel.App.ViewModels;

/// <summary>
/// The shared key + trial entry surface. It hands the key to the licence
/// service, refreshes the licence state and shows the outcome.
/// </summary>
public sealed partial class KeyEntryViewModel : ObservableObject
{
    private readonly ILicenseService _license;
    private readonly ILicenseState _state;
    private readonly Func<string, bool> _openUrl;
    private readonly ILogger<KeyEntryViewModel> _logger;

    public KeyEntryViewModel(
        ILicenseService license, ILicenseState state, FileLauncher launcher,
        ILogger<KeyEntryViewModel> logger)
        : this(license, state, launcher.TryOpen, logger)
    {
    }

    /// <summary>The test seam: the launcher is not the thing under test.</summary>
    internal KeyEntryViewModel(
        ILicenseService license, ILicenseState state, Func<string, bool> openUrl,
        ILogger<KeyEntryViewModel> logger)
    {
        _license = license;
        _state = state;
        _openUrl = openUrl;
        _logger = logger;
        // This syncs the links before any activation.
        Sync(state.Current);
    }

    [ObservableProperty] private string _licenseKey = "";
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _showTrialLink;
    [ObservableProperty] private bool _showBuyLink;
    [ObservableProperty] private bool _isUnlocked;

    /// <summary>Raised after a key was accepted and the state refreshed.</summary>
    public event EventHandler<LicenseSnapshot>? Activated;

    /// <summary>
    /// Shows only what the visitor can still act on: a key cannot be asked for
    /// again once they have one, and a second trial cannot be started once they
    /// have had one.
    /// </summary>
    public void Sync(LicenseSnapshot snapshot)
    {
        ShowTrialLink = snapshot is not null
            && snapshot.Tier == LicenseTier.Free
            && !snapshot.TrialConsumed;
        ShowBuyLink = snapshot.Tier != LicenseTier.Pro;
        IsUnlocked = snapshot.IsProUnlocked;
    }

    [RelayCommand]
    private async Task ActivateAsync()
    {
        // A null or whitespace-only key counts as empty.
        var key = LicenseKey?.Trim() ?? "";
        if (key.Length == 0)
        {
            Status = "Enter a key.";
            return;
        }

        IsBusy = true;
        Status = "Checking your key…";
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the property setters that
            // follow run where the view observes them.
            var result = await _license.EnterKeyAsync(key).ConfigureAwait(true);
            if (result.Outcome == KeyEntryOutcome.Refused)
            {
                Status = LicenseLabels.Refused(result.Refusal);
                return;
            }

            var snapshot = await _state.RefreshAsync().ConfigureAwait(true);
            // The key is cleared only after it was accepted. A refused key stays in the box so it
            // can be corrected.
            LicenseKey = "";
            Status = LicenseLabels.Activated(result.Outcome, snapshot.TrialDaysRemaining);
            Sync(snapshot);
            // This is raised after Sync, so handlers see the links already updated.
            Activated?.Invoke(this, snapshot);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Activation failed");
            Status = "Something went wrong. Try again.";
        }
        finally
        {
            // This runs on every exit, including the refused early return and a caught exception,
            // so IsBusy is always cleared.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void GetTrial() => Open("https://store.example/trial", "Could not open your browser. Visit store.example.");

    [RelayCommand]
    private void Buy() => Open("https://store.example/buy", "Could not open your browser. Visit store.example to buy Sybevel.");

    private void Open(string url, string failed)
    {
        try
        {
            // A false return and a thrown exception both fall through to the failure status. Only
            // a true return leaves Status as it was.
            if (_openUrl(url))
            {
                return;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to open {Url}", url);
        }

        Status = failed;
    }
}
