using Sybevel.App.Controls;

namespace Sybevel.App.Services;

/// <summary>How much the companion face reacts, app-wide, kept in the settings table.</summary>
public sealed class ReactionsPreference
{
    private const string Key = "face_reactions";

    private readonly AppStateService _state;

    public ReactionsPreference(AppStateService state) => _state = state;

    /// <summary>The stored level, or On when none is stored or it does not read.</summary>
    public async Task<ReactionLevel> LoadAsync()
    {
        var stored = await _state.GetSettingAsync(Key).ConfigureAwait(false);
        return Enum.TryParse<ReactionLevel>(stored, ignoreCase: true, out var level) ? level : ReactionLevel.On;
    }

    /// <summary>Every face follows the new level at once; the save comes after.</summary>
    public Task SetAsync(ReactionLevel level)
    {
        CompanionFace.DefaultReactions = level;
        return _state.SetSettingAsync(Key, level.ToString());
    }
}
