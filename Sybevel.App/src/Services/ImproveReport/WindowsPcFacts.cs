using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.X86;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Sybevel.App.Services.ImproveReport;

/// <summary>The processor: its name, how many threads it runs, and the vector features the AI model uses.</summary>
public sealed record CpuReport(string Name, int Threads, IReadOnlyList<string> Features);

/// <summary>A graphics adapter and its dedicated memory, 0 when unknown.</summary>
public sealed record GpuReport(string Name, double VramGb);

/// <summary>Plain facts about this PC for a problem report. Each read may throw; the report wraps each one.</summary>
public interface IPcFacts
{
    /// <summary>Such as "10.0.22631".</summary>
    string WindowsBuild { get; }

    /// <summary>Installed memory in whole GB, 0 when unknown.</summary>
    int RamGb { get; }

    CpuReport Cpu { get; }

    IReadOnlyList<GpuReport> Gpus { get; }

    /// <summary>What kind of drive a root such as "C:\" is: "SSD", "HDD", "Network", "Removable"…</summary>
    Func<string, string> DriveType { get; }

    /// <summary>Two-letter language of the interface, such as "en".</summary>
    string UiLanguage { get; }
}

/// <summary>
/// Reads the facts from Windows itself: the registry, the memory and storage APIs. Nothing is read
/// when it is built, so building it never fails; off Windows the Windows-only facts are empty.
/// </summary>
public sealed class WindowsPcFacts : IPcFacts
{
    private const string DisplayAdapters = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
    private const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x2D1400;
    private const int StorageDeviceSeekPenaltyProperty = 7;

    public string WindowsBuild => Environment.OSVersion.Version.ToString(3);

    public int RamGb => OperatingSystem.IsWindows() && GetPhysicallyInstalledSystemMemory(out var kb)
        ? (int)Math.Round(kb / 1024d / 1024d)
        : 0;

    public CpuReport Cpu => new(CpuName(), Environment.ProcessorCount, CpuFeatures());

    public IReadOnlyList<GpuReport> Gpus => OperatingSystem.IsWindows() ? ReadGpus() : [];

    public Func<string, string> DriveType => DriveKind;

    public string UiLanguage => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

    private static string CpuName()
    {
        if (!OperatingSystem.IsWindows()) return RuntimeInformation.ProcessArchitecture.ToString();
        using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
        return (key?.GetValue("ProcessorNameString") as string)?.Trim() ?? "Unknown";
    }

    private static IReadOnlyList<string> CpuFeatures()
    {
        var features = new List<string>();
        if (Avx2.IsSupported) features.Add("AVX2");
        if (Avx512F.IsSupported) features.Add("AVX512");
        if (AdvSimd.IsSupported) features.Add("NEON");
        return features;
    }

    /// <summary>Each adapter's driver description and, where the driver records it, its memory size.</summary>
    private static IReadOnlyList<GpuReport> ReadGpus()
    {
        if (!OperatingSystem.IsWindows()) return [];
        using var adapters = Registry.LocalMachine.OpenSubKey(DisplayAdapters);
        if (adapters is null) return [];
        var gpus = new List<GpuReport>();
        foreach (var name in adapters.GetSubKeyNames().Where(n => n.All(char.IsAsciiDigit)))
        {
            using var adapter = adapters.OpenSubKey(name);
            if (adapter?.GetValue("DriverDesc") is not string desc) continue;
            var bytes = adapter.GetValue("HardwareInformation.qwMemorySize") switch
            {
                long q => q,
                byte[] { Length: >= 8 } b => BitConverter.ToInt64(b),
                _ => adapter.GetValue("HardwareInformation.MemorySize") switch
                {
                    int d => (uint)d,
                    byte[] { Length: >= 4 } b => BitConverter.ToUInt32(b),
                    _ => 0L,
                },
            };
            gpus.Add(new GpuReport(desc.Trim(), Math.Round(bytes / 1024d / 1024d / 1024d, 1)));
        }
        return gpus;
    }

    private static string DriveKind(string root)
    {
        var type = new DriveInfo(root).DriveType;
        if (type != System.IO.DriveType.Fixed || !OperatingSystem.IsWindows()) return type.ToString();
        return IncursSeekPenalty(root) switch
        {
            true => "HDD",
            false => "SSD",
            null => "Fixed",
        };
    }

    /// <summary>Spinning disks report a seek penalty; solid-state ones do not. Null when the drive will not say.</summary>
    private static bool? IncursSeekPenalty(string root)
    {
        using var volume = CreateFile(@"\\.\" + root.TrimEnd('\\', '/'), 0, 3, 0, 3, 0, 0);
        if (volume.IsInvalid) return null;
        var query = new StoragePropertyQuery { PropertyId = StorageDeviceSeekPenaltyProperty };
        return DeviceIoControl(volume, IOCTL_STORAGE_QUERY_PROPERTY, ref query, Marshal.SizeOf<StoragePropertyQuery>(),
            out SeekPenaltyDescriptor answer, Marshal.SizeOf<SeekPenaltyDescriptor>(), out _, 0)
            ? answer.IncursSeekPenalty != 0
            : null;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct StoragePropertyQuery
    {
        public int PropertyId;
        public int QueryType;
        public byte AdditionalParameters;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SeekPenaltyDescriptor
    {
        public uint Version;
        public uint Size;
        public byte IncursSeekPenalty;
    }

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetPhysicallyInstalledSystemMemory(out ulong kilobytes);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true, EntryPoint = "CreateFileW")]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, nint security, uint creation, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint code, ref StoragePropertyQuery input, int inputSize,
        out SeekPenaltyDescriptor output, int outputSize, out int returned, nint overlapped);
}
