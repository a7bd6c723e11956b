namespace Sybevel.App.Services.Update
{
    /// <summary>
    /// The outcome of preparing an update: its status and, if there is one, the path of the
    /// installer on disk.
    /// </summary>
    public sealed record UpdatePreparation(UpdatePrepareStatus Status, string? InstallerPath = null);
}
