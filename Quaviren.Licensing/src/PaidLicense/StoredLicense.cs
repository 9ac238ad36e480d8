namespace Quaviren.Licensing.PaidLicense;

// What this machine keeps about its Paid License: the activation, and the moment the User's
// right to it was last confirmed.
public sealed class StoredLicense
{
    /// <summary>
    /// Both values are immutable; refreshing the anchor means building a new instance.
    /// </summary>
    public StoredLicense(LicenseActivation activation, DateTime lastConfirmedUtc)
    {
        Activation = activation;
        LastConfirmedUtc = lastConfirmedUtc;
    }

    public LicenseActivation Activation { get; }

    public DateTime LastConfirmedUtc { get; }
}
