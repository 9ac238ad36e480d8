/*
 * Pairs a license key with the activation id that Polar returned when this machine activated it.
 */
namespace Quaviren.Licensing.PaidLicense;

public sealed class LicenseActivation
{
    public LicenseActivation(LicenseKey key, Guid activationId)
    {
        Key = key;
        ActivationId = activationId;
    }

    public LicenseKey Key { get; }

    public Guid ActivationId { get; }
}
