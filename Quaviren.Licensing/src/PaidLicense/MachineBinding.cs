using Quaviren.Licensing.MachineIdentity;

namespace Quaviren.Licensing.PaidLicense;

// Binds a feature's activation to the machine it was claimed on, by naming which salted hash of
// MachineGuid is presented to Polar (the raw MachineGuid never leaves this machine). The binding
// purpose is reserved for the license-activation action, distinct from every other consumer's
// domain-separation salt.
public sealed class MachineBinding
{
    /// <summary>
    /// Only the derived hash is kept. Nothing here holds the raw MachineGuid.
    /// </summary>
    private MachineBinding(string hash)
    {
        HashValue = hash;
    }

    public static MachineBinding For(MachineGuid machine)
    {
        // The LicenseActivationBinding salt keeps this hash from matching the trial marker's file
        // name for the same machine.
        return new MachineBinding(machine.HashedFor(MachineIdentityPurpose.LicenseActivationBinding));
    }

    public string HashValue { get; }
}
