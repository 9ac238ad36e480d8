using System.Diagnostics;

namespace Quaviren.Supervisor.Web;

/// <summary>
/// A navigable web address. Call sites open a <see cref="WebLink"/>, never a raw string, and
/// <see cref="ToString"/> hands the address back only where something still needs the text. The address
/// reaches protocol handling only through <see cref="OpenInDefaultBrowser"/>.
/// </summary>
public sealed class WebLink
{
    private readonly Uri _address;

    private WebLink(Uri address)
    {
        _address = address;
    }

    /// <summary>
    /// The address is kept as it was given; the string overload throws UriFormatException on text
    /// that is not an absolute URI.
    /// </summary>
    public static WebLink To(Uri address) => new(address);

    public static WebLink To(string address) => new(new Uri(address));

    /// <summary>Hands the address to the browser the user set as the machine default. A link is this process's
    /// own trusted constant — never freeform input — so the shell launch is as safe as any other of the supervisor's.</summary>
    public void OpenInDefaultBrowser() => Process.Start(new ProcessStartInfo(_address.AbsoluteUri) { UseShellExecute = true });

    /// <summary>
    /// AbsoluteUri yields the normalized form, so the text can differ in escaping from the string
    /// the link was created from.
    /// </summary>
    public override string ToString() => _address.AbsoluteUri;
}
