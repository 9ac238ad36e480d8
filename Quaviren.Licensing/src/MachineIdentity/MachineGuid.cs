using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Quaviren.Licensing.MachineIdentity;

// The one place that reads this machine's identity from the OS. It only ever leaves this
// machine hashed with a named per-purpose salt first (machine-identity-domain-separation.md).
// The raw registry value is never exposed, never logged, never sent anywhere.
public sealed class MachineGuid
{
    private const string CryptographyKeyPath = @"SOFTWARE\Microsoft\Cryptography";
    private const string MachineGuidValueName = "MachineGuid";

    private readonly string _rawGuid;

    private MachineGuid(string rawGuid)
    {
        _rawGuid = rawGuid;
    }

    public static MachineGuid OfThisMachine()
    {
        // The 64-bit view is forced so a 32-bit process reads the same value instead of a
        // redirected one.
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var cryptography = hklm.OpenSubKey(CryptographyKeyPath);
        // A missing key or a non-string value throws, so no identity is ever derived from an empty
        // value.
        return Of(cryptography?.GetValue(MachineGuidValueName) as string
            ?? throw new InvalidOperationException(
                $@"HKLM\{CryptographyKeyPath}\{MachineGuidValueName} is missing; every Windows install has one."));
    }

    internal static MachineGuid Of(string rawGuid)
    {
        return new MachineGuid(rawGuid);
    }

    internal string RawGuid => _rawGuid;

    // SHA-256 of "<purpose-salt>:<machine-guid>". Lowercase hex out. The salt is a string
    // literal, not a config value: rotating it would change every hash already derived from it.
    public string HashedFor(MachineIdentityPurpose purpose)
    {
        // The ':' separator plus distinct salts give each purpose an unrelated hash for the same
        // machine.
        var payload = SaltFor(purpose) + ":" + _rawGuid;
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(payload));
        // SHA-256 yields 32 bytes, so the result is always 64 lowercase hex characters.
        return Convert.ToHexString(digest).ToLowerInvariant();
    }

    /// <summary>
    /// Adding an enum member without a salt here makes HashedFor throw for it.
    /// </summary>
    private static string SaltFor(MachineIdentityPurpose purpose)
    {
        return purpose switch
        {
            MachineIdentityPurpose.TrialMarkerNaming => "quaviren.machine-id.trial-marker-naming.v1",
            MachineIdentityPurpose.LicenseActivationBinding => "quaviren.machine-id.license-activation-binding.v1",
            _ => throw new ArgumentOutOfRangeException(nameof(purpose), purpose,
                "No domain-separation salt is defined for this machine-identity purpose."),
        };
    }
}

// The closed vocabulary of what a machine's identity is hashed for. Owned by this library
// alongside MachineGuid, not by either consumer — see machine-identity-domain-separation.md.
public enum MachineIdentityPurpose
{
    TrialMarkerNaming,
    LicenseActivationBinding,
}
