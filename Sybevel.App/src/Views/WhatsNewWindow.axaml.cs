using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Sybevel.App.Services.Update;

namespace Sybevel.App.Views;

/* The one-time heads-up for an update — one calm window that names the
   release and lists what changed, shown once after the member relaunches
   on the new build. "Got it" is the only button; Esc / the window's close
   button are escape hatches, not actions, so DialogResult is irrelevant. */

public partial class WhatsNewWindow : Window
{
    // AXAML-only instantiation (XAML `new WhatsNewWindow()`) and the designer.
    public WhatsNewWindow()
    {
        InitializeComponent();
        // Enter and Esc also land here, since the button is both IsDefault and IsCancel. The "!"
        // relies on the AXAML name GotIt, so renaming it throws during construction.
        this.FindControl<Button>("GotIt")!.Click += (_, _) => Close();
    }

    public WhatsNewWindow(Version version, string? notes) : this()
    {
        // The version needs a build component; ToString(3) throws ArgumentException for something
        // like 1.0.
        this.FindControl<TextBlock>("Heading")!.Text = HeadingFor(version);
        // Blank note lines become no bullet rows.
        this.FindControl<ItemsControl>("Lines")!.ItemsSource = LinesOf(notes);
    }

    // "What's new in Sybevel 0.9.9" — minor precision, the way the release is
    // named to a member. Pure of Avalonia services.
    internal static string HeadingFor(Version version) => $"What's new in Sybevel {version.ToString(3)}";

    // The notes split into one line per row for the bullet list.
    internal static IReadOnlyList<string> LinesOf(string? notes)
        => ReleaseNotes.Normalize(notes).Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();
}
