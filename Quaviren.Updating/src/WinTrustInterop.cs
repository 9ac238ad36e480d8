/*
 * Declares wintrust.dll calls and structures for checking a file against a signed catalog. A
 * caller acquires a catalog admin context, hashes the file by handle, and calls WinVerifyTrust
 * with catalog info in the union. That call is made first to verify and then to close, and the
 * caller then releases the context.
 */
using System.Runtime.InteropServices;

namespace Quaviren.Updating;

#pragma warning disable IDE1006 // naming aligned to Win32/WinTrust API names

/// <summary>
/// P/Invoke for catalog-first signature trust (`CryptCATAdminAcquireContext2` → member hash → `WinVerifyTrust`).
/// </summary>
internal static class WinTrustInterop
{
    [DllImport("wintrust.dll", SetLastError = true)]
    public static extern bool CryptCATAdminAcquireContext2(
        out nint phCatAdmin,
        nint pgSubsystem,
        [MarshalAs(UnmanagedType.LPWStr)] string pwszHashAlgorithm,
        nint pStrongHashPolicy,
        uint dwFlags);

    [DllImport("wintrust.dll", SetLastError = true)]
    public static extern bool CryptCATAdminCalcHashFromFileHandle2(
        nint hCatAdmin,
        nint hFile,
        ref uint pcbHash,
        byte[] pbHash,
        uint dwFlags);

    [DllImport("wintrust.dll", SetLastError = true)]
    public static extern bool CryptCATAdminReleaseContext(nint hCatAdmin, uint dwFlags);

    /// <summary>
    /// Returns its status as an int, with zero meaning the file is trusted.
    /// </summary>
    [DllImport("wintrust.dll")]
    public static extern int WinVerifyTrust(nint hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

    public static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 =
        new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

    public const uint WTD_UI_NONE = 2;
    public const uint WTD_REVOKE_NONE = 0;
    public const uint WTD_CHOICE_CATALOG = 2;
    public const uint WTD_STATEACTION_VERIFY = 1;
    public const uint WTD_STATEACTION_CLOSE = 2;
    public const uint WTD_REVOCATION_CHECK_NONE = 0x10;

    /// <summary> Catalog path, member tag, member file and its hash, for catalog unions. </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WINTRUST_CATALOG_INFO
    {
        /// <summary>
        /// Must hold the marshaled size of the struct before it is passed.
        /// </summary>
        public uint cbStruct;
        public uint dwCatalogVersion;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pcwszCatalogFilePath;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pcwszMemberTag;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pcwszMemberFilePath;
        public nint hMemberFile;
        public nint pbCalculatedFileHash;
        public uint cbCalculatedFileHash;
        public nint pcCatalogContext;
        public nint hCatAdmin;
    }

	public struct WINTRUST_DATA
    {
		public uint cbStruct;
		public nint pPolicyCallbackData;
		public nint pSIPClientData;
		public uint dwUIChoice;
		public uint fdwRevocationChecks;
		public uint dwUnionChoice;
		/// <summary>
		/// With dwUnionChoice set to WTD_CHOICE_CATALOG, this must address a marshaled
		/// WINTRUST_CATALOG_INFO that stays alive during the calls.
		/// </summary>
		public nint pUnion;
		public uint dwStateAction;
		/// <summary>
		/// Filled by the verify action and passed back with WTD_STATEACTION_CLOSE to free that
		/// state.
		/// </summary>
		public nint hWVTStateData;
		public nint pwszURLReference;
		public uint dwProvFlags;
		public uint dwUIContext;
		public nint pSignatureSettings;
    }
}
#pragma warning restore IDE1006
