namespace Sybevel.App.ViewModels;

// One Label/Value line in the details pane, shared by every panel that shows one.
public sealed record PaneFact(string Label, string Value);
