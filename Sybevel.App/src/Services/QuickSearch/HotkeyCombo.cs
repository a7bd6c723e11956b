using Avalonia.Input;

namespace Sybevel.App.Services.QuickSearch;

/// <summary>
/// One keyboard shortcut: modifiers and one key, stored by its id (<c>ctrl+shift+space</c>) and
/// shown by its label (<c>Ctrl+Shift+Space</c>). Letters, digits, F1–F24 and Space can be the key.
/// </summary>
public sealed record HotkeyCombo(KeyModifiers Modifiers, Key Key)
{
    private static readonly (KeyModifiers Flag, string Id, string Label)[] ModifierNames =
    [
        (KeyModifiers.Control, "ctrl", "Ctrl"),
        (KeyModifiers.Alt, "alt", "Alt"),
        (KeyModifiers.Shift, "shift", "Shift"),
        (KeyModifiers.Meta, "win", "Win"),
    ];

    public string Id => string.Join('+', Keys).ToLowerInvariant();

    public string Label => string.Join('+', Keys);

    /// <summary>Each key as written on the keyboard, modifiers first, for the key badges.</summary>
    public IReadOnlyList<string> Keys =>
        [.. ModifierNames.Where(m => Modifiers.HasFlag(m.Flag)).Select(m => m.Label), KeyName(Key)];

    /// <summary>Shortcuts Windows keeps for itself: Win with one key, Win+Shift+S, Alt+F4, Alt+Space.</summary>
    public bool IsReservedBySystem =>
        Modifiers == KeyModifiers.Meta
        || (Modifiers == (KeyModifiers.Meta | KeyModifiers.Shift) && Key == Key.S)
        || (Modifiers == KeyModifiers.Alt && Key is Key.F4 or Key.Space);

    /// <summary>Win, or two of Ctrl/Alt/Shift, with another key: anything less clashes with typing in other apps.</summary>
    public bool IsSafeAsGlobal =>
        Modifiers.HasFlag(KeyModifiers.Meta)
        || new[] { KeyModifiers.Control, KeyModifiers.Alt, KeyModifiers.Shift }.Count(m => Modifiers.HasFlag(m)) >= 2;

    /// <summary>The Windows virtual-key code of the key.</summary>
    internal uint VirtualKey => Key switch
    {
        >= Key.A and <= Key.Z => 0x41u + (uint)(Key - Key.A),
        >= Key.D0 and <= Key.D9 => 0x30u + (uint)(Key - Key.D0),
        >= Key.F1 and <= Key.F24 => 0x70u + (uint)(Key - Key.F1),
        _ => 0x20u,
    };

    public static bool IsModifierKey(Key key) => key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt
        or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin;

    /// <summary>Null when the key cannot be the key of a shortcut.</summary>
    public static HotkeyCombo? FromKey(Key key, KeyModifiers modifiers)
    {
        var mask = KeyModifiers.Control | KeyModifiers.Alt | KeyModifiers.Shift | KeyModifiers.Meta;
        return IsUsableKey(key) ? new HotkeyCombo(modifiers & mask, key) : null;
    }

    /// <summary>Reads an id back; null when it is not one.</summary>
    public static HotkeyCombo? Parse(string? id)
    {
        var parts = (id ?? "").ToLowerInvariant().Split('+', StringSplitOptions.TrimEntries);
        var modifiers = KeyModifiers.None;
        foreach (var part in parts[..^1])
        {
            var match = ModifierNames.FirstOrDefault(m => m.Id == part);
            if (match.Id is null) return null;
            modifiers |= match.Flag;
        }

        var last = parts[^1];
        Key key;
        if (last.Length == 1 && char.IsAsciiLetterLower(last[0])) key = Key.A + (last[0] - 'a');
        else if (last.Length == 1 && char.IsAsciiDigit(last[0])) key = Key.D0 + (last[0] - '0');
        else if (!Enum.TryParse(last, ignoreCase: true, out key) || !IsUsableKey(key) || char.IsAsciiDigit(last[0])) return null;
        return new HotkeyCombo(modifiers, key);
    }

    private static bool IsUsableKey(Key key) =>
        key is >= Key.A and <= Key.Z or >= Key.D0 and <= Key.D9 or >= Key.F1 and <= Key.F24 or Key.Space;

    private static string KeyName(Key key) => key is >= Key.D0 and <= Key.D9
        ? ((char)('0' + (key - Key.D0))).ToString()
        : key.ToString();
}

/// <summary>The shortcut a stored id stands for.</summary>
public static class HotkeyPresets
{
    public static readonly HotkeyCombo Default = new(KeyModifiers.Control | KeyModifiers.Shift, Key.Space);

    /// <summary>An id that does not read gives the default, Ctrl+Shift+Space.</summary>
    public static HotkeyCombo Find(string? id) => HotkeyCombo.Parse(id) ?? Default;
}
