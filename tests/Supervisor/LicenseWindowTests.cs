using Avalonia;
using Avalonia.Input;
using Quaviren.Licensing;
using Quaviren.Supervisor.Licensing;
using Quaviren.Supervisor.Web;
using Quaviren.Tests.Licensing;

namespace Quaviren.Tests.Supervisor;

/// <summary>
/// The license window as the tray and About open it, over a licence server that refuses everything: it
/// validates the stored licence, activates and deactivates through the licence gateway and shows what the server
/// said, and its Buy button and customer-portal link open their pages in the default browser.
/// </summary>
public sealed class LicenseWindowTests
{
    [Fact]
    public void The_window_shows_the_servers_refusals_and_opens_the_buy_and_portal_pages()
    {
        using var machine = new LicensingFixture(LicenceServers.Refusing()).TrialStarted(daysAgo: 31).LicenceActivated();
        using var browser = new DefaultBrowser();

        HeadlessUi.Run(() => new LicenseWindow(new Entitlement.MayRunOnTrial(TimeSpan.FromDays(1)), machine.Gateway, machine.License, machine.Trial).Show());
        HeadlessUi.WaitUntil(() => Window.StatusText.Text != "Checking your license…", "the stored licence is validated");
        Assert.Equal(
            "The licensing server didn't accept this computer's license (License key not found), and the free trial has ended. Activate a valid license key to keep using Quaviren.",
            HeadlessUi.Run(() => Window.StatusText.Text));

        HeadlessUi.Run(() =>
        {
            Window.LicenseView.KeyBox.Text = "QUAVIREN-OTHER-KEY";
            HeadlessUi.Click(Window, "Activate");
        });
        HeadlessUi.WaitUntil(() => Window.LicenseView.StatusText.Text != "Activating…", "the key is activated");
        Assert.Equal("That license key wasn't recognized. Check it and try again.", HeadlessUi.Run(() => Window.LicenseView.StatusText.Text));
        Assert.True(File.Exists(machine.LicenceFile));

        // The server knows no such activation, so this machine's slot is free: the stored licence goes.
        HeadlessUi.Run(() => HeadlessUi.Click(Window, "Deactivate this machine"));
        HeadlessUi.WaitUntil(() => !File.Exists(machine.LicenceFile) && Window.StatusText.Text?.StartsWith("Your free trial has ended") == true, "the machine is deactivated");
        Assert.Equal("This machine has been deactivated — its license slot is free again.", HeadlessUi.Run(() => Window.LicenseView.StatusText.Text));

        HeadlessUi.Run(() =>
        {
            HeadlessUi.Click(Window, "Buy a license");
            var link = Window.LicenseView.PortalLink;
            link.RaiseEvent(new PointerPressedEventArgs(link, new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, isPrimary: true), Window, new Point(3, 3), 0,
                new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed), KeyModifiers.None));
        });
        HeadlessUi.WaitUntil(() => browser.Opened.Count == 2, $"both pages are opened (opened: {string.Join(", ", browser.Opened)})");
        Assert.Equivalent(new[] { WebURIs.BuyLicense.ToString(), WebURIs.CustomerPortal.ToString() }, browser.Opened);
        HeadlessUi.CloseAll();
    }

    private static LicenseWindow Window => (LicenseWindow)HeadlessUi.WindowTitled("Quaviren License");
}
