/*
 * Asks Windows' WinVerifyTrust whether a file carries a valid Authenticode signature, with no UI
 * and revocation checked across the whole certificate chain. The one public method copies the path
 * and a file-info struct into unmanaged memory and points a TrustData at them. It then makes a
 * verify call and a close call with the same data, and frees both blocks in finally.
 */
using System.Runtime.InteropServices;

namespace DockLite;

/// <summary>Windows trust checks for the downloaded setup program.</summary>
public static class ShellTrust
{
    static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    /// <summary>
    /// These values mirror the wintrust constants that the names give: no UI, whole-chain
    /// revocation, a file subject, the verify and close state actions, and chain revocation
    /// checking.
    /// </summary>
    const uint UiNone = 2, RevokeWholeChain = 1, ChoiceFile = 1, StateVerify = 1, StateClose = 2, RevocationCheckChain = 0x40;

    /// <summary>
    /// True only for a valid Authenticode signature; any failure, including a system without
    /// wintrust, gives false.
    /// </summary>
    public static bool TryVerifyAuthenticodeSignature(string path)
    {
        nint file = Marshal.StringToHGlobalUni(path);
        // The native side reaches this struct only through its pointer, so it has to stay
        // allocated until both WinVerifyTrust calls have returned.
        nint fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<TrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(new TrustFileInfo { Size = (uint)Marshal.SizeOf<TrustFileInfo>(), Path = file }, fileInfo, false);
            var data = new TrustData
            {
                Size = (uint)Marshal.SizeOf<TrustData>(),
                UiChoice = UiNone,
                RevocationChecks = RevokeWholeChain,
                UnionChoice = ChoiceFile,
                File = fileInfo,
                StateAction = StateVerify,
                ProviderFlags = RevocationCheckChain
            };
            Guid action = GenericVerifyV2;
            int result = WinVerifyTrust(nint.Zero, ref action, ref data);
            // The verify call keeps state that only a close call releases.
            data.StateAction = StateClose;
            WinVerifyTrust(nint.Zero, ref action, ref data);
            // Only the verify result decides the answer, and any nonzero code counts as untrusted.
            // The close call's result is ignored.
            return result == 0;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return false; }
        finally
        {
            Marshal.FreeHGlobal(fileInfo);
            Marshal.FreeHGlobal(file);
        }
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    static extern int WinVerifyTrust(nint window, ref Guid action, ref TrustData data);

    [StructLayout(LayoutKind.Sequential)]
    struct TrustFileInfo { public uint Size; public nint Path, Handle, KnownSubject; }

    /// <summary>
    /// Field order and sizes must match the native WINTRUST_DATA layout, because the struct is
    /// passed by reference. Size tells the native side how large the given struct is.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct TrustData
    {
        public uint Size;
        public nint PolicyCallbackData, SipClientData;
        public uint UiChoice, RevocationChecks, UnionChoice;
        public nint File;
        public uint StateAction;
        public nint StateData, UrlReference;
        public uint ProviderFlags, UiContext;
        public nint SignatureSettings;
    }
}
