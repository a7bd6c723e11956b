namespace Sybevel.App.Services.Update
{
    /// <summary>
    /// Raw outcome of a remote check. Network, parse, signature and version failures all land in
    /// <see cref="UpdateCheckStatus.Unreachable"/> with a human-readable <see cref="Problem"/>:
    /// they are never thrown, and never reported as up to date.
    /// </summary>
    public sealed record UpdateCheckResult(UpdateCheckStatus Status, UpdateInfo? Info, string? Problem = null)
    {
        /// <summary>
        /// This is one shared instance with no Info and no Problem, and record equality still
        /// compares by value.
        /// </summary>
        public static readonly UpdateCheckResult UpToDate = new(UpdateCheckStatus.UpToDate, null);

        public static UpdateCheckResult Available(UpdateInfo info) =>
            new(UpdateCheckStatus.UpdateAvailable, info);

        /// <summary>
        /// Info is always null here, so callers must check Status before reading Info.
        /// </summary>
        public static UpdateCheckResult Unreachable(string problem) =>
            new(UpdateCheckStatus.Unreachable, null, problem);
    }
}
