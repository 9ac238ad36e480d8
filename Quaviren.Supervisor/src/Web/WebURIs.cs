using Quaviren.Licensing.Polar;
using Quaviren.Updating;

namespace Quaviren.Supervisor.Web;

/// <summary>
/// The supervisor's named navigable web pages, and the services Quaviren talks to over HTTP.
/// <see cref="WebLink"/> is the one place a navigable address exists, and <see cref="AutoUpdater.FeedUrl"/> and
/// <see cref="PolarEnvironment"/> name their services at their definitions — this collects them so each service
/// carries both its API base URI and any page it hosts.
/// </summary>
public static class WebURIs
{
    /// <summary>The update feed's root.</summary>
    public static Uri UpdateFeed => AutoUpdater.FeedUrl;

    /// <summary>The product page whose buy links carry the license keys. A constant of the application rather
    /// than build config.</summary>
    public static WebLink BuyLicense { get; } = WebLink.To("https://store.example/buy.html");

    /// <summary>Polar's customer portal for the active environment (see `PolarEnvironment`).</summary>
    public static WebLink CustomerPortal { get; } = WebLink.To(PolarEnvironment.Active.CustomerPortalUrl);

    /// <summary>Polar's services, per environment, named by environment first (`WebURIs.Polar.Production.ApiBaseUri`).</summary>
    public static class Polar
    {
        /// <summary>
        /// Production ApiBaseUri is a property read from PolarEnvironment on each access, while
        /// CustomerPortalUri is a field captured once at type initialization.
        /// </summary>
        public static class Production
        {
            /// <summary>The production Polar API base.</summary>
            public static Uri ApiBaseUri => PolarEnvironment.Production.ApiBaseUrl;

            public static Uri CustomerPortalUri = PolarEnvironment.Production.CustomerPortalUrl;
        }

        /// <summary>
        /// Both Sandbox members are fields, so their values are captured once when the class is
        /// first touched.
        /// </summary>
        public static class Sandbox
        {
            public static Uri ApiBaseUri = PolarEnvironment.Sandbox.ApiBaseUrl;
            public static Uri CustomerPortalUri = PolarEnvironment.Sandbox.CustomerPortalUrl;
        }
    }
}
