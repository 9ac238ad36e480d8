using Quaviren.Licensing;
using Quaviren.Supervisor.About;
using Quaviren.Supervisor.Licensing;
using Quaviren.Updating;

namespace Quaviren.Tests.Supervisor;

public sealed class AboutWindowTests
{
    [Fact]
    public void About_shows_the_version_and_licence_status_checks_for_updates_and_opens_the_license_window()
    {
        var licenceOpened = 0;
        var status = EntitlementWording.AboutStatusLine(new Entitlement.MayRunOnTrial(TimeSpan.FromDays(11.5)));

        var texts = HeadlessUi.Run(() =>
        {
            var about = new AboutWindow(() => Task.FromResult<PendingUpdate?>(new PendingUpdate(new QuavirenVersion("2.1.0"))), status, () => licenceOpened++);
            about.Show();
            HeadlessUi.Click(about, "Manage license…");
            HeadlessUi.Click(about, "Check for updates");
            return (about.VersionText.Text, about.LicenseStatusText.Text);
        });
        HeadlessUi.WaitUntil(() => HeadlessUi.WindowTitled("About Quaviren") is AboutWindow about && about.CheckStatus.Text != "Checking…", "the update check has answered");

        Assert.Equal($"Version {QuavirenAboutInformation.Version}", texts.Item1);
        Assert.Equal("Free trial: 12 days left.", texts.Item2);
        Assert.Equal(1, licenceOpened);
        Assert.Equal("Quaviren 2.1.0 is ready to install.", HeadlessUi.Run(() => ((AboutWindow)HeadlessUi.WindowTitled("About Quaviren")).CheckStatus.Text));
        HeadlessUi.CloseAll();
    }
}
