namespace Sybevel.Engine.Licensing;

/// <summary>
/// Collects hardware components to bind a Pro license to one device.
/// </summary>
public interface IHardwareIdProvider
{
    /// <summary>
    /// The HardwareId for this machine.
    /// </summary>
    string GetHardwareId();

    /// <summary>The individual components (for diagnostics / support).</summary>
    IReadOnlyList<string> GetHardwareComponents();
}
