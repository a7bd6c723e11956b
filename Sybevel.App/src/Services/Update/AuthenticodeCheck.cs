/*
 * Decides whether a file both passes Windows trust verification and was signed by a named
 * publisher. IsSignedBy returns false off Windows and for any exception. It checks trust before
 * the signer name, so the certificate is read only for files WinVerifyTrust accepted. IsTrusted
 * copies a file-info struct into unmanaged memory and points the trust data at it. It then calls
 * WinVerifyTrust twice, once to verify and once to close the state that call opened.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Sybevel.App.Services.Update;

/// <summary>
/// Whether a file carries a valid Authenticode signature that Windows trusts, made by the given
/// publisher. There is no Authenticode elsewhere, so there every file fails.
/// </summary>
public static class AuthenticodeCheck
{
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_WHOLECHAIN = 1;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_STATEACTION_VERIFY = 1;
    private const uint WTD_STATEACTION_CLOSE = 2;

    public static bool IsSignedBy(string path, string publisher)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            // The comparison is ordinal and case-sensitive, so the publisher must match the
            // signer's name exactly.
            return IsTrusted(path) && SignerName(path) == publisher;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>The signer's organisation, or its common name when it has none.</summary>
    private static string? SignerName(string path)
    {
#pragma warning disable SYSLIB0057 // the signer of a signed file, which the loader API does not read
        using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
#pragma warning restore SYSLIB0057
        var organisation = cert.SubjectName.EnumerateRelativeDistinguishedNames()
            .FirstOrDefault(n => n.GetSingleElementType().Value == "2.5.4.10")?.GetSingleElementValue();
        return organisation ?? cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
    }

    private static bool IsTrusted(string path)
    {
        // Size carries the struct's own byte count, as the API expects for this struct.
        var file = new FileInfo { Size = (uint)Marshal.SizeOf<FileInfo>(), FilePath = path };
        var fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfo>());
        try
        {
            // The path is marshalled as a native wide string inside the block, and false is passed
            // because the fresh block holds nothing to free yet.
            Marshal.StructureToPtr(file, fileInfoPtr, false);
            // No UI is shown, and revocation is checked across the whole chain. With the verify
            // action, WinVerifyTrust keeps state in StateData for the close call.
            var data = new TrustData
            {
                Size = (uint)Marshal.SizeOf<TrustData>(),
                UiChoice = WTD_UI_NONE,
                RevocationChecks = WTD_REVOKE_WHOLECHAIN,
                UnionChoice = WTD_CHOICE_FILE,
                File = fileInfoPtr,
                StateAction = WTD_STATEACTION_VERIFY,
            };
            var action = GenericVerifyV2;
            // -1 as the window handle means there is no interactive user.
            var result = WinVerifyTrust(-1, ref action, ref data);
            data.StateAction = WTD_STATEACTION_CLOSE;
            // The close call reuses data with the StateData the verify call filled in, releasing
            // it whether or not verification passed, and its result is ignored.
            WinVerifyTrust(-1, ref action, ref data);
            // Only 0 counts as trusted, and any other code, such as for an unsigned or revoked
            // file, gives false.
            return result == 0;
        }
        finally
        {
            // Frees the native path string StructureToPtr made before the block itself is freed,
            // because that string's pointer lives in the block.
            Marshal.DestroyStructure<FileInfo>(fileInfoPtr);
            Marshal.FreeHGlobal(fileInfoPtr);
        }
    }

    /// <summary>
    /// Mirrors the native file-info struct, and File and KnownSubject stay zero so the file is
    /// opened by path.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FileInfo
    {
        public uint Size;
        [MarshalAs(UnmanagedType.LPWStr)] public string FilePath;
        public nint File;
        public nint KnownSubject;
    }

    /// <summary>
    /// Field order mirrors the native trust-data struct, and fields left unset stay zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        public uint Size;
        public nint PolicyCallbackData;
        public nint SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public nint File;
        public uint StateAction;
        public nint StateData;
        public nint UrlReference;
        public uint ProvFlags;
        public uint UiContext;
        public nint SignatureSettings;
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(nint window, ref Guid action, ref TrustData data);
}
