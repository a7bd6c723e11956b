using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;
using Sybevel.Engine.Licensing;

namespace Sybevel.App.Services.Licensing;

/// <summary>
/// This PC's identity from WMI (motherboard UUID, system serial, board serial), with the Windows
/// MachineGuid as the fallback, composed by <see cref="HardwareIdentity.Compose"/>. An identity read
/// from the hardware is kept for the process; the fallback is read again each time.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsHardwareIdProvider : IHardwareIdProvider
{
    private HardwareIdentity.Identity? _cached;

    public string GetHardwareId() => Read().Composite;

    public IReadOnlyList<string> GetHardwareComponents() => Read().Components;

    private HardwareIdentity.Identity Read()
    {
        if (_cached is { } cached) return cached;

        var identity = HardwareIdentity.Compose(
            Wmi("Win32_ComputerSystemProduct", "UUID"),
            Wmi("Win32_BIOS", "SerialNumber"),
            Wmi("Win32_BaseBoard", "SerialNumber"),
            MachineGuid);
        if (identity.Cacheable) _cached = identity;
        return identity;
    }

    /// <summary>The first instance's property as text, or null when WMI cannot give it.</summary>
    private static string? Wmi(string wmiClass, string property)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}");
            using var results = searcher.Get();
            foreach (var item in results)
            {
                using (item) return item[property]?.ToString();
            }
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException)
        {
        }
        return null;
    }

    /// <summary>The 64-bit registry view, so a 32-bit process reads the same value.</summary>
    private static string? MachineGuid()
    {
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return key?.GetValue("MachineGuid") as string;
    }
}
