using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;

namespace Sybevel.Engine.Indexing;

/// <summary>
/// Finds out when a drive the service is indexing is about to be ejected, and when a drive has arrived.
/// </summary>
/// <remarks>
/// Windows raises no file event for either, so this registers with the configuration manager: once for the whole volume
/// interface, to hear of arrivals, and once per watched drive on a handle to it, to hear of removal queries. An open
/// handle can keep a drive from being ejected, so on a removal query the service lets go of the drive, and takes it up
/// again if the removal doesn't go ahead.
/// </remarks>
internal sealed class VolumeEjectWatch : IDisposable
{
    /// <summary>The context the whole-interface registration passes back, as opposed to any one drive's id.</summary>
    private const int ArrivalContext = 0;

    private readonly Action<string> _release;
    private readonly Action<string> _ejectRefused;
    private readonly Action _driveArrived;
    private readonly ILogger _logger;
    private readonly object _lock = new();
    /// <summary>
    /// Kept in step with _rootById and changed only under _lock. A registration of zero marks an
    /// entry whose registration is still being made.
    /// </summary>
    private readonly Dictionary<string, (int Id, nint Registration)> _byRoot = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<int, string> _rootById = new();
    private readonly NativeMethods.CmNotifyCallback _callback;
    private nint _arrivalRegistration;
    /// <summary>
    /// Ids start at 1, because 0 is ArrivalContext and would be read as an arrival.
    /// </summary>
    private int _nextId = 1;
    private bool _disposed;

    public VolumeEjectWatch(Action<string> release, Action<string> ejectRefused, Action driveArrived, ILogger logger)
    {
        _release = release;
        _ejectRefused = ejectRefused;
        _driveArrived = driveArrived;
        _logger = logger;

        // The delegate crosses into native code and has to stay rooted for as long as any registration made from it lives,
        // or the runtime can reclaim it out from under a live notification.
        _callback = OnNotify;
        // The class-wide filter carries no handle, so it needs nothing open on any drive.
        var arrivals = new NativeMethods.CmNotifyFilter
        {
            cbSize = (uint)Marshal.SizeOf<NativeMethods.CmNotifyFilter>(),
            FilterType = NativeMethods.FilterTypeDeviceInterface,
            ClassGuid = NativeMethods.VolumeInterfaceGuid,
        };
        // A failed arrival registration is only logged. Per-drive eject watching still works, and
        // Dispose unregisters only a nonzero handle.
        var err = NativeMethods.CM_Register_Notification(ref arrivals, ArrivalContext, _callback, out _arrivalRegistration);
        if (err != 0)
        {
            logger.LogWarning("Drive arrival notifications unavailable (CONFIGRET {Code})", err);
        }
    }

    /// <summary>The upper-cased drive root of a folder, such as <c>C:\</c>, or null when it isn't on a drive letter.</summary>
    public static string? RootOf(string folder)
    {
        var root = Path.GetPathRoot(folder);
        // Only a drive-letter root like C:\ is taken. UNC roots and the bare root C: of a relative
        // path give null.
        if (root is null || root.Length != 3 || root[1] != ':')
        {
            return null;
        }

        // Upper-cased so the same drive always gives the same key, such as D:\.
        return root.ToUpperInvariant();
    }

    /// <summary>Watches every one of these, each at most once.</summary>
    /// <remarks>
    /// A root that is already watched is skipped; one whose registration can't be made is dropped again.
    /// </remarks>
    public void Track(IEnumerable<string> roots)
    {
        foreach (var root in roots)
        {
            int id;
            lock (_lock)
            {
                // Once disposed, nothing new is registered. A root is watched once however often
                // it is passed in.
                if (_disposed || _byRoot.ContainsKey(root))
                {
                    continue;
                }

                id = _nextId++;
                // The id is mapped before registering, because a notification can arrive before
                // Register returns and OnNotify looks the root up by id.
                _rootById[id] = root;
                // Registering happens outside the lock, so until it's done this entry holds no registration yet.
                _byRoot[root] = (id, nint.Zero);
            }

            var registration = Register(root, id);

            lock (_lock)
            {
                if (registration == nint.Zero)
                {
                    _rootById.Remove(id);
                    _byRoot.Remove(root);
                    continue;
                }

                // If the root was given up while registering, the new registration is released rather than leaked.
                if (_byRoot.ContainsKey(root))
                {
                    _byRoot[root] = (id, registration);
                }
                else
                {
                    // This also covers Dispose running while this root was being registered, since
                    // Dispose clears _byRoot.
                    UnregisterLater(registration);
                }
            }
        }
    }

    /// <returns>The registration's handle, or zero if it couldn't be made</returns>
    private nint Register(string root, int id)
    {
        // Backup semantics is what lets a directory be opened at all.
        using var handle = NativeMethods.CreateFileW(
            root,
            0,
            NativeMethods.FileShareAll,
            nint.Zero,
            NativeMethods.OpenExisting,
            NativeMethods.FileFlagBackupSemantics,
            nint.Zero);
        // The handle is closed when this method returns, so the drive is left with only the
        // registration, not an open handle.
        if (handle.IsInvalid)
        {
            // Valid here because CreateFileW is declared with SetLastError = true.
            _logger.LogWarning("Cannot open {Root} for eject notifications (Win32 error {Error})", root, Marshal.GetLastPInvokeError());
            return nint.Zero;
        }

        var filter = new NativeMethods.CmNotifyFilter
        {
            cbSize = (uint)Marshal.SizeOf<NativeMethods.CmNotifyFilter>(),
            FilterType = NativeMethods.FilterTypeDeviceHandle,
            Target = handle.DangerousGetHandle(),
        };

        var err = NativeMethods.CM_Register_Notification(ref filter, id, _callback, out var registration);
        if (err != 0)
        {
            _logger.LogWarning("Eject notifications unavailable for {Root} (CONFIGRET {Code})", root, err);
            return nint.Zero;
        }

        return registration;
    }

    private uint OnNotify(nint registration, nint context, int action, nint eventData, uint eventDataSize)
    {
        try
        {
            // The whole-interface registration: its only event of interest is a drive having arrived.
            if (context == ArrivalContext)
            {
                if (action == NativeMethods.ActionInterfaceArrival)
                {
                    _driveArrived();
                }
                return 0;
            }

            string? root;
            lock (_lock)
            {
                // The checked cast throws on a context outside int range; the catch below logs it
                // and the notification is ignored.
                _rootById.TryGetValue(checked((int)context), out root);
            }

            if (root is null)
            {
                // A root already forgotten, or an id never stored, is ignored.
                return 0;
            }

            switch (action)
            {
                case NativeMethods.ActionQueryRemove:
                    // Returning success lets the removal go ahead; letting go of the drive here is what allows it.
                    _logger.LogInformation("Windows asked to eject {Root}; letting go of it", root);
                    // Runs on the notification thread. A _release that blocks for long holds up
                    // the eject.
                    _release(root);
                    break;

                case NativeMethods.ActionQueryRemoveFailed:
                    _logger.LogInformation("Eject of {Root} did not go ahead; watching it again", root);
                    _ejectRefused(root);
                    break;

                case NativeMethods.ActionRemovePending:
                case NativeMethods.ActionRemoveComplete:
                    // Touches nothing on the drive, only closes what was open on it.
                    _release(root);
                    // Forgetting the root lets a later Track register the drive again when it
                    // comes back.
                    Forget(checked((int)context), root);
                    break;
            }
        }
        catch (Exception ex)
        {
            // An exception may never leave native code.
            _logger.LogError(ex, "Drive notification handler failed");
        }

        return 0;
    }

    private void Forget(int id, string root)
    {
        nint registration;
        lock (_lock)
        {
            // Only the first of RemovePending and RemoveComplete gets past this; the second finds
            // the id gone and returns.
            if (!_rootById.Remove(id))
            {
                return;
            }

            _byRoot.Remove(root, out var watch);
            registration = watch.Registration;
        }

        if (registration != nint.Zero)
        {
            // Called from OnNotify, so unregistering directly would wait on the very callback that
            // is running.
            UnregisterLater(registration);
        }
    }

    /// <remarks>
    /// CM_Unregister_Notification waits for any callback already running, so called from inside OnNotify it would wait for
    /// itself. It is run on the thread pool instead.
    /// </remarks>
    private static void UnregisterLater(nint registration)
        => ThreadPool.QueueUserWorkItem(r => NativeMethods.CM_Unregister_Notification(r), registration, preferLocal: false);

    public void Dispose()
    {
        List<nint> registrations;
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Entries still registering are skipped here; Track releases their registrations when
            // it finds the root gone.
            registrations = _byRoot.Values.Select(v => v.Registration).Where(r => r != nint.Zero).ToList();
            _byRoot.Clear();
            _rootById.Clear();
        }

        if (_arrivalRegistration != nint.Zero)
        {
            registrations.Add(_arrivalRegistration);
        }

        foreach (var registration in registrations)
        {
            // Unregisters directly, so Dispose must not be called from inside a notification
            // callback, or it would wait on itself.
            NativeMethods.CM_Unregister_Notification(registration);
        }
    }

    /// <summary>The configuration manager's notification calls.</summary>
    /// <remarks>
    /// CM_NOTIFY_FILTER is a tagged union. The struct is laid out at a full 416 bytes, with the device-interface guid and
    /// the device handle overlaid at offset 16, after the header fields both arms share.
    /// </remarks>
    private static class NativeMethods
    {
        public const int FilterTypeDeviceInterface = 0;
        public const int FilterTypeDeviceHandle = 1;
        public const int ActionInterfaceArrival = 0;
        public const int ActionQueryRemove = 2;
        public const int ActionQueryRemoveFailed = 3;
        public const int ActionRemovePending = 4;
        public const int ActionRemoveComplete = 5;

        /// <summary>
        /// Read, write and delete sharing, so this handle doesn't block other users of the drive.
        /// </summary>
        public const uint FileShareAll = 0x7;
        public const uint OpenExisting = 3;
        /// <summary>
        /// Without backup semantics CreateFileW won't open a directory such as a drive root.
        /// </summary>
        public const uint FileFlagBackupSemantics = 0x02000000;

        /// <remarks>GUID_DEVINTERFACE_VOLUME.</remarks>
        public static readonly Guid VolumeInterfaceGuid = new("53f5630d-b6bf-11d0-94f2-00a0c91efb8b");

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        public delegate uint CmNotifyCallback(nint registration, nint context, int action, nint eventData, uint eventDataSize);

        /// <summary>
        /// cbSize is taken from this layout, so the declared size has to match what the native call
        /// expects.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 416)]
        public struct CmNotifyFilter
        {
            [FieldOffset(0)] public uint cbSize;
            [FieldOffset(4)] public uint Flags;
            [FieldOffset(8)] public int FilterType;
            [FieldOffset(12)] public uint Reserved;

            /// <remarks>Arm one: device interface.</remarks>
            [FieldOffset(16)] public Guid ClassGuid;

            /// <remarks>Arm two: device handle.</remarks>
            [FieldOffset(16)] public nint Target;
        }

        [DllImport("cfgmgr32.dll", SetLastError = false, ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern uint CM_Register_Notification(
            ref CmNotifyFilter filter, nint context, CmNotifyCallback callback, out nint registration);

        /// <remarks>
        /// Called from one of the callbacks, waits for that callback to finish, which is why UnregisterLater runs it on the
        /// thread pool.
        /// </remarks>
        [DllImport("cfgmgr32.dll", SetLastError = false, ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern uint CM_Unregister_Notification(nint registration);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern SafeFileHandle CreateFileW(
            string fileName, uint access, uint share, nint security, uint creation, uint flags, nint template);
    }
}
