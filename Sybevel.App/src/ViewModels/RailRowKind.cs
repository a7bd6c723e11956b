namespace Sybevel.App.ViewModels;

/// <summary>What a folder rail row stands for: the All shortcut, a group label, or a folder.</summary>
public enum RailRowKind
{
    All,
    Group,
    Folder,
}
