using Avalonia.Controls;

namespace Sybevel.App.Views.Settings;

/// <summary>Folders in Settings: each folder with Open, Read again and Remove (which asks first),
/// and the files that cannot be searched.</summary>
public partial class FoldersSection : UserControl
{
    public FoldersSection() { InitializeComponent(); }
}
