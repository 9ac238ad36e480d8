using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using static Quaviren.Updating.WinTrustInterop;

namespace Quaviren.Updating;

/// <summary>
/// Verifies a staged package against its signed catalog: the catalog's signer must
/// carry the pinned publisher usage, and every file of the tree must be a member of the catalog
/// whose signature Windows trusts.
/// </summary>
public sealed class PackageCatalog
{
    private const string CatalogPattern = "*.cat";
    private readonly string _publisherEku;

    public PackageCatalog(string publisherEku) => _publisherEku = publisherEku;

    /// <summary>False, with the reason, at the first thing that does not verify.</summary>
    public bool Verifies(string packageDirectory, out string reason)
    {
        var catalogs = Directory.GetFiles(packageDirectory, CatalogPattern, SearchOption.TopDirectoryOnly);
        if (catalogs.Length != 1)
        {
            reason = $"expected one package catalog, found {catalogs.Length}";
            return false;
        }

        var catalog = catalogs[0];
        try
        {
            if (!SignerCarriesPublisherUsage(catalog))
            {
                reason = $"the catalog's signer does not carry the publisher usage {_publisherEku}";
                return false;
            }

            return MembersVerify(catalog, packageDirectory, out reason);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or PlatformNotSupportedException or System.Security.Cryptography.CryptographicException)
        {
            reason = $"the catalog could not be verified: {e.Message}";
            return false;
        }
    }

    private bool SignerCarriesPublisherUsage(string catalog)
    {
#pragma warning disable SYSLIB0057 // the signer of a catalog, not a certificate file
        using var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(catalog));
#pragma warning restore SYSLIB0057
        return signer.Extensions.OfType<X509EnhancedKeyUsageExtension>()
            .Any(usages => usages.EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>().Any(usage => usage.Value == _publisherEku));
    }

    private static bool MembersVerify(string catalog, string packageDirectory, out string reason)
    {
        if (!CryptCATAdminAcquireContext2(out var catAdmin, 0, "SHA256", 0, 0))
        {
            reason = $"no catalog context (error {Marshal.GetLastWin32Error()})";
            return false;
        }

        try
        {
            foreach (var file in Directory.GetFiles(packageDirectory, "*", SearchOption.AllDirectories))
            {
                if (string.Equals(file, catalog, StringComparison.OrdinalIgnoreCase)) continue;
                var result = VerifyMember(catAdmin, catalog, file);
                if (result != 0)
                {
                    reason = $"{Path.GetRelativePath(packageDirectory, file)} is not a trusted catalog member (0x{result:X8})";
                    return false;
                }
            }
        }
        finally
        {
            CryptCATAdminReleaseContext(catAdmin, 0);
        }

        reason = "";
        return true;
    }

    private static int VerifyMember(nint catAdmin, string catalog, string file)
    {
        using var stream = File.OpenRead(file);
        var handle = stream.SafeFileHandle.DangerousGetHandle();
        uint hashSize = 0;
        CryptCATAdminCalcHashFromFileHandle2(catAdmin, handle, ref hashSize, null!, 0);
        var hash = new byte[hashSize];
        if (!CryptCATAdminCalcHashFromFileHandle2(catAdmin, handle, ref hashSize, hash, 0))
            return Marshal.GetLastWin32Error();

        var pinnedHash = GCHandle.Alloc(hash, GCHandleType.Pinned);
        var catalogInfo = new WINTRUST_CATALOG_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_CATALOG_INFO>(),
            pcwszCatalogFilePath = catalog,
            pcwszMemberTag = Convert.ToHexString(hash),
            pcwszMemberFilePath = file,
            hMemberFile = handle,
            pbCalculatedFileHash = pinnedHash.AddrOfPinnedObject(),
            cbCalculatedFileHash = hashSize,
            hCatAdmin = catAdmin,
        };
        var union = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_CATALOG_INFO>());
        try
        {
            Marshal.StructureToPtr(catalogInfo, union, fDeleteOld: false);
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_CATALOG,
                pUnion = union,
                dwStateAction = WTD_STATEACTION_VERIFY,
                dwProvFlags = WTD_REVOCATION_CHECK_NONE,
            };
            var action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
            var result = WinVerifyTrust(-1, ref action, ref data);
            data.dwStateAction = WTD_STATEACTION_CLOSE;
            WinVerifyTrust(-1, ref action, ref data);
            return result;
        }
        finally
        {
            Marshal.DestroyStructure<WINTRUST_CATALOG_INFO>(union);
            Marshal.FreeHGlobal(union);
            pinnedHash.Free();
        }
    }
}
