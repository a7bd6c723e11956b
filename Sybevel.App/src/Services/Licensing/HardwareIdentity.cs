using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Sybevel.App.Services.Licensing;

/// <summary>
/// Composes a stable machine identity from the motherboard UUID, system serial and board
/// serial when at least one is a genuine value, falling back to the Windows MachineGuid only
/// when the hardware reports nothing but placeholders (a stripped VM).
/// The per-component hashes are kept for tolerant matching, so an ordinary hardware swap does
/// not turn the machine into a new one.
/// </summary>
internal static class HardwareIdentity
{
    /// <summary>
    /// Composite is a hash of all labelled parts joined. Components holds one hash per part, in
    /// UUID, SYS, BOARD order.
    /// </summary>
    public sealed record Identity(string Composite, IReadOnlyList<string> Components, bool Cacheable);

    /// <summary>
    /// Empty composite and never cacheable. It is returned when nothing genuine is found.
    /// </summary>
    public static readonly Identity None = new("", Array.Empty<string>(), false);

    /// <summary>
    /// Compared after trimming, ignoring case, and only as whole-value matches.
    /// </summary>
    private static readonly string[] Placeholders =
    {
        "To be filled by O.E.M.", "Default string", "System Serial Number", "Not Applicable", "Not Specified",
        "Not Available", "Type2 - Board Serial Number", "Base Board Serial Number", "Chassis Serial Number",
        "System Product Name", "BSN12345678901234567", "MB-1234567890", "123456789", "1234567890", "Unknown",
        "Default", "INVALID", "O.E.M.",
    };

    /// <summary>
    /// UUID values reported by many different machines, so they cannot identify one.
    /// </summary>
    private static readonly string[] SharedUuids =
    {
        "00000000-0000-0000-0000-000000000000",
        "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF",
        "03000200-0400-0500-0006-000700080009",
    };

    public static Identity Compose(string? uuid, string? systemSerial, string? boardSerial, Func<string?> machineGuid)
    {
        var parts = new List<string>();
        // The label prefix makes the same string hash differently in different fields.
        if (IsGenuineUuid(uuid)) parts.Add("UUID=" + uuid);
        if (IsGenuine(systemSerial)) parts.Add("SYS=" + systemSerial);
        if (IsGenuine(boardSerial)) parts.Add("BOARD=" + boardSerial);

        // Only a hardware-derived identity may be cached; the MachineGuid fallback is re-read.
        var fromHardware = parts.Count > 0;
        if (!fromHardware)
        {
            // Called only when the hardware gives nothing, so the fallback source is read only
            // when needed.
            var guid = machineGuid();
            if (guid != null && IsGenuine(guid)) parts.Add("GUID=" + guid);
        }

        if (parts.Count == 0) return None;

        var components = new string[parts.Count];
        for (var i = 0; i < parts.Count; i++)
            components[i] = Hash(parts[i]);

        // The part order is fixed, so the same hardware always yields the same composite. Adding
        // or losing one part changes the composite, but the other component hashes stay equal.
        return new Identity(Hash(string.Join(";", parts)), components, fromHardware);
    }

    /// <summary>
    /// Upper-case hex, 64 characters for SHA-256.
    /// </summary>
    private static string Hash(string text)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    private static bool IsGenuine(string? value)
    {
        // Null, empty and whitespace-only values are never genuine.
        if (string.IsNullOrWhiteSpace(value)) return false;

        var trimmed = value.Trim();
        // Too short, or one repeated character ("0000000", "FFFFF").
        if (trimmed.Length < 5 || trimmed.AsSpan().IndexOfAnyExcept(trimmed[0]) < 0) return false;

        foreach (var placeholder in Placeholders)
        {
            if (string.Equals(trimmed, placeholder, StringComparison.OrdinalIgnoreCase)) return false;
        }
        return true;
    }

    private static bool IsGenuineUuid(string? value)
    {
        if (!IsGenuine(value)) return false;

        // Non-null here because IsGenuine rejected null.
        var trimmed = value!.Trim();
        foreach (var shared in SharedUuids)
        {
            if (string.Equals(trimmed, shared, StringComparison.OrdinalIgnoreCase)) return false;
        }
        return true;
    }
}
