namespace Sybevel.Engine.Licensing;

/// <summary>
/// Injectable UTC clock for licensing.
/// </summary>
public interface IClock
{
    /// <summary>
    /// Always UTC; injected so licensing time checks can be driven by a fixed clock.
    /// </summary>
    DateTime UtcNow { get; }
}
