using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Sybevel.App.ViewModels;

namespace Sybevel.App.Views;

public partial class StatusBarView : UserControl
{
    /// <summary>
    /// One template shared by every panel; it matches only StatusFolder items.
    /// </summary>
    private static readonly IDataTemplate StatusFolderTemplate =
        new FuncDataTemplate<StatusFolder>((folder, _) => BuildStatusFolderContent(folder));

    /// <summary>The segment's parts bind to the folder as their DataContext.</summary>
    private static Control BuildStatusFolderContent(StatusFolder _) => BuildItem();
}
