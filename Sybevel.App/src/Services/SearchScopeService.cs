namespace Sybevel.App.Services;

/// <summary>The one folder search is limited to, shared by the rail, the search page and quick search's hand-over.</summary>
public sealed class SearchScopeService
{
    public string? ScopePath { get; private set; }

    /// <summary>The name shown for the scope, such as the folder's own name.</summary>
    public string? ScopeLabel { get; private set; }

    public bool IsScoped => ScopePath is not null;

    /// <summary>Raised only when the scope actually changed.</summary>
    public event EventHandler? Changed;

    /// <summary>An empty path means no scope.</summary>
    public void Set(string? path, string? label)
    {
        if (string.IsNullOrEmpty(path))
        {
            Clear();
            return;
        }

        if (path == ScopePath && label == ScopeLabel) return;
        ScopePath = path;
        ScopeLabel = label;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Clear()
    {
        if (ScopePath is null) return;
        ScopePath = null;
        ScopeLabel = null;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
