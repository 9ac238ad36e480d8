/*
 * Wraps pasted license key text: From rejects null, empty or whitespace-only input with
 * ArgumentException and trims the rest, so Value is never blank.
 */
namespace Quaviren.Licensing.PaidLicense;

public sealed class LicenseKey
{
    private LicenseKey(string value) => Value = value;

    public static LicenseKey From(string pastedText) =>
        string.IsNullOrWhiteSpace(pastedText)
            ? throw new ArgumentException("A license key cannot be empty.", nameof(pastedText))
            : new LicenseKey(pastedText.Trim());

    public string Value { get; }
}
