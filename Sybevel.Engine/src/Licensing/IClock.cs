/*
 * Exposes the current UTC time through an interface, and SystemClock reads it straight from
 * DateTime.UtcNow.
 */
namespace Sybevel.Engine.Licensing;

public interface IClock { DateTime UtcNow { get; } }

public sealed class SystemClock : IClock
{
    public DateTime UtcNow => DateTime.UtcNow;
}
