/*
 * Holds the organization id, API base address and customer portal address for two Polar setups,
 * sandbox and production; the private constructor limits instances to those two static properties.
 */
namespace Quaviren.Licensing.Polar;

public sealed class PolarEnvironment
{
    public static PolarEnvironment Sandbox { get; } =
        new(
            organizationId: new Guid("00000000-0000-0000-0000-000000000000"),
            apiBaseUrl: new Uri("https://sandbox-api.polar.sh"),
            customerPortalUrl: new Uri("https://sandbox.polar.sh/sandbox-vantage/portal"));

    public static PolarEnvironment Production { get; } =
        new(
            organizationId: new Guid("00000000-0000-0000-0000-000000000000"),
            apiBaseUrl: new Uri("https://api.polar.sh"),
            customerPortalUrl: new Uri("https://polar.sh/lorneria-solutions-ab/portal"));

    /// <summary>
    /// Returns Sandbox, so any caller going through Active gets the sandbox API base address and
    /// portal.
    /// </summary>
    public static PolarEnvironment Active => Sandbox;

    private PolarEnvironment(Guid organizationId, Uri apiBaseUrl, Uri customerPortalUrl)
    {
        ApiBaseUrl = apiBaseUrl;
        OrganizationId = organizationId;
        CustomerPortalUrl = customerPortalUrl;
    }

    public Uri ApiBaseUrl { get; }

    public Guid OrganizationId { get; }

    public Uri CustomerPortalUrl { get; }
}
