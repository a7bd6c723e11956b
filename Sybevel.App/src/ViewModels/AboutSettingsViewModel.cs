using System;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Input;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Sybevel.App.Services;
using Sybevel.Engine.Licensing;

namespace Sybevel.App.ViewModels;

// The About group: the version, a link for support, the device ID to copy
// and the Updates & license part.
public sealed partial class AboutSettingsViewModel : ObservableObject
{
    // About is the one place with a link to the support email, since this is
    // where the version number lives.
    public const string SupportEmail = "support@helpdesk.example";

    // How long "Copied" stays on the button before it goes back to "Copy".
    // Enough to read as a confirmation, short enough not to outlast the
    // action that caused it.
    private static readonly TimeSpan CopiedFor = TimeSpan.FromSeconds(1.5);

    private const string CopyIdle = "Copy";
    private const string CopyDone = "Copied";

    public AboutSettingsViewModel(
        AppStateService state,
        IHardwareIdProvider hardwareId,
        FileLauncher launcher,
        UpdatesSettingsViewModel updates)
        : this(state, hardwareId, launcher.TryOpen, ClipboardText.SetAsync, updates)
    {
    }

    /// <summary>
    /// This is computed once per instance. When the assembly has no informational version, it reads
    /// "Sybevel " with nothing after.
    /// </summary>
    public string VersionText { get; } =
        $"Sybevel {Version()}";

    // Updates & license lives next to About, under its own heading. It is the
    // one place nothing is hidden: someone already running the newest version
    // still needs somewhere to look.
    public UpdatesSettingsViewModel Updates { get; }

    // This PC's device ID, shown under Help -> About so it can be copied.
    // Empty when the machine could not be read, which the view shows without
    // a Copy button instead of offering to copy nothing.
    public string DeviceId { get; }

    public bool HasDeviceId => DeviceId.Length > 0;

    // The short form for the view to draw: the first sixteen characters of
    // the same number, with a dash every four.
    public string DeviceIdShort => HasDeviceId ? ShortForm(DeviceId) : "Not available on this PC";

    // The command behind the optional welcome row; the row shows only when
    // there is one.
    public IRelayCommand? ShowWelcomeCommand { get; }
    public bool ShowWelcomeRow => ShowWelcomeCommand is not null;

    internal AboutSettingsViewModel(
        AppStateService state,
        IHardwareIdProvider hardwareId,
        Func<string, bool> open,
        Func<string, Task> copy,
        UpdatesSettingsViewModel updates)
    {
        _open = open;
        _copy = copy;
        Updates = updates;
        // Developer builds can walk through the welcome again.
        ShowWelcomeCommand = BuildFlavor.IsDeveloperBuild
            ? new RelayCommand(() => state.NavigateTo(Screen.Onboarding))
            : null;
        // This is read once and never changes, so HasDeviceId and the command's CanExecute stay
        // fixed for the object's life.
        DeviceId = hardwareId.GetHardwareId();
    }

    private readonly Func<string, bool> _open;
    private readonly Func<string, Task> _copy;

    // Identifies the most recent copy, so a late revert does not overwrite a
    // confirmation the user has since triggered again.
    private int _copyGeneration;

    [ObservableProperty]
    private string _copyLabel = CopyIdle;

    [RelayCommand]
    private void EmailSupport() => _open($"mailto:{SupportEmail}");

    [RelayCommand(CanExecute = nameof(HasDeviceId))]
    private async Task CopyDeviceIdAsync()
    {
        try
        {
            // The call resumes on the captured context because CopyLabel is bound to the view.
            await _copy(DeviceId).ConfigureAwait(true);
        }
        catch (InvalidOperationException)
        {
            // No clipboard could be reached; the label stays as it is.
            return;
        }

        // The counter moves only after a successful copy. With copies at 0 s and 1 s, the revert
        // at 1.5 s sees 2 ≠ 1 and is skipped, and the one at 2.5 s restores "Copy".
        int generation = ++_copyGeneration;
        CopyLabel = CopyDone;
        await Task.Delay(CopiedFor).ConfigureAwait(true);

        if (generation == _copyGeneration)
        {
            CopyLabel = CopyIdle;
        }
    }

    // The first sixteen characters in groups of four. A shorter ID is
    // grouped the same way without padding.
    internal static string ShortForm(string id)
    {
        // A 10-character ID gives groups of 4, 4 and 2. An empty ID gives an empty string.
        string shortened = id.Length > 16 ? id[..16] : id;
        var groups = new System.Collections.Generic.List<string>();
        for (int i = 0; i < shortened.Length; i += 4)
        {
            groups.Add(shortened.Substring(i, Math.Min(4, shortened.Length - i)));
        }

        return string.Join('-', groups);
    }

    internal static string Version() =>
        typeof(AboutSettingsViewModel).Assembly
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion ?? "";
}
