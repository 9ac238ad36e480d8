using Avalonia.Controls;
using Quaviren.Geometry;
using Quaviren.Licensing;
using Quaviren.Supervisor.Licensing;
using Quaviren.Supervisor.Tray;
using Quaviren.Updating;
using Quaviren.WindowsSubstrate.Abstractions.NotificationArea;
using TrayIcon = Quaviren.Supervisor.Tray.TrayIcon;

namespace Quaviren.Tests.Supervisor;

public sealed class TrayTests
{
    [Fact]
    public void Every_tray_menu_item_reaches_its_action_and_the_licence_item_says_where_the_licence_stands()
    {
        var chosen = new List<string>();
        var label = EntitlementWording.TrayMenuLabel(new Entitlement.MayRunOnTrial(TimeSpan.FromDays(29.2)));

        var menu = HeadlessUi.Run(() =>
        {
            var tray = new TrayIcon(() => chosen.Add("settings"), () => chosen.Add("licence"), label, () => chosen.Add("exit"), () => chosen.Add("about"), () => chosen.Add("report"));
            tray.Show(new GridShape(2, 3), 4);
            tray.OfferUpdate(new QuavirenVersion("2.0.0"), () => chosen.Add("install update"));
            tray.OfferUpdate(new QuavirenVersion("2.1.0"), () => chosen.Add("install update"));
            tray.OfferWorkerRestart(() => chosen.Add("restart worker"));
            tray.ShowError();
            var headers = Headers(tray.Menu);
            foreach (var item in Items(tray.Menu))
            {
                ((INativeMenuItemExporterEventsImplBridge)item).RaiseClicked();
            }
            tray.WithdrawWorkerRestart();
            headers.Add(string.Join(" | ", Headers(tray.Menu)));
            tray.Dispose();
            return headers;
        });

        Assert.Equal("Trial: 30 days left — activate a license…", label);
        Assert.Equal(
            ["Restart Worker", "Install update 2.1.0…", "-", "Settings", "Help", "Report a problem…", "About Quaviren", label, "-", "Exit",
             "Install update 2.1.0… | - | Settings | Help | Report a problem… | About Quaviren | " + label + " | - | Exit"],
            menu);
        Assert.Equal(["restart worker", "install update", "settings", "report", "about", "licence", "exit"], chosen);
    }

    [Fact]
    public async Task A_new_version_takes_over_the_tray_icon_promotion_of_the_nearest_older_installed_version()
    {
        var settings = new NotifyIconSettings(
            (@"C:\Quaviren\app\1.2.0\Supervisor\Quaviren.Supervisor.exe", false),
            (@"C:\Quaviren\app\1.4.0\Supervisor\Quaviren.Supervisor.exe", true),
            (@"C:\Quaviren\app\1.6.0\Supervisor\Quaviren.Supervisor.exe", false),
            (@"C:\dev\bin\Quaviren.Supervisor.exe", false),
            (@"C:\Quaviren\app\1.5.0\Supervisor\Quaviren.Supervisor.exe", false));

        await new TrayIconPromotionContinuity(settings, new QuavirenVersion("1.5.0")).InheritPreviousVersionsPromotion();

        Assert.Equal([false, true, false, false, true], settings.All().Select(it => it.IsPromoted));
    }

    private static IEnumerable<NativeMenuItem> Items(NativeMenu menu) =>
        menu.Items.OfType<NativeMenuItem>().SelectMany(item => item.Menu is { } submenu ? Items(submenu) : [item]);

    private static List<string> Headers(NativeMenu menu) =>
        menu.Items.SelectMany(item => item switch
        {
            NativeMenuItemSeparator => ["-"],
            NativeMenuItem { Menu: { } submenu } parent => [parent.Header!, .. Headers(submenu)],
            NativeMenuItem leaf => new[] { leaf.Header! },
            _ => [],
        }).ToList();

    /// <summary>Explorer's notify-icon entries, one per executable path, as Windows keeps them.</summary>
    private sealed class NotifyIconSettings(params (string Path, bool Promoted)[] entries) : INotifyIconSettings
    {
        private readonly IReadOnlyList<INotifyIconSetting> _entries = entries.Select(it => new Entry(it.Path, it.Promoted)).ToList();

        public IReadOnlyList<INotifyIconSetting> All() => _entries;

        private sealed class Entry(string path, bool promoted) : INotifyIconSetting
        {
            public string ExecutablePath => path;
            public bool IsPromoted { get; private set; } = promoted;
            public void SetPromoted(bool promoted) => IsPromoted = promoted;
        }
    }
}
