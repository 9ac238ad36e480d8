using System.Reflection;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Quaviren.Diagnostics;
using Quaviren.Events;
using Quaviren.Foundation;
using Quaviren.Foundation.Appearance;
using Quaviren.Foundation.COM;
using Quaviren.Licensing;
using Quaviren.Settings;
using Quaviren.Settings.Desktops;
using Quaviren.Supervisor.Supervision.DisplayReconfiguration;
using Quaviren.Supervisor.Tray;
using Quaviren.Supervisor.Updating;
using Quaviren.Telemetry;
using Quaviren.Tests.Supervisor;
using Quaviren.Updating;
using Quaviren.WindowsSubstrate.Abstractions.MachineBackgrounds;
using Quaviren.WindowsSubstrate.Abstractions.NotificationArea;
using Quaviren.WindowsSubstrate.Abstractions.VirtualDesktops;
using Quaviren.WindowsSubstrate.Displays;
using Quaviren.WindowsSubstrate.ShellState;
using Quaviren.WindowsSubstrate.VirtualDesktops;
using Vanara.Windows.Host;
using SupervisorDomain = Quaviren.Supervisor.Supervision.Supervisor;
using TrayIcon = Quaviren.Supervisor.Tray.TrayIcon;

namespace Quaviren.Tests.Supervision;

/// <summary>
/// The supervisor behind its gates, over the stand-in desktop: composed from the services its bootstrapper registers
/// (the single-instance takeover, a named Windows event, is what this host cannot build), with the tray and the display
/// policy joined to it and supervision on its own thread, as the app does once the licence gate has passed. Windows is
/// a supported Windows 11 build. The machine background's mode and Explorer's tray settings live in the Windows
/// registry, which this host lacks, so those two are kept in memory. The user's data is a fresh folder with automatic
/// reporting off.
/// </summary>
internal sealed class RunningSupervisor : IDisposable
{
    private static readonly VirtualDesktopCapabilities Windows11 = new(22631);

    private readonly UserDataFolder _userData = new();
    private readonly StandInDesktops _standInDesktops = new();
    private readonly StaApartmentThread _apartment = new();
    private readonly EventBus _bus = new();
    private readonly IDisposable _installedBus;
    private readonly SlionsVirtualDesktops _desktops;
    private readonly Win32Displays _displays;
    private readonly Thread _supervision;
    private int? _exitCode;
    private Exception? _failure;
    private int _launches;
    private int _failedModes;

    /// <param name="desktops">How many desktops the stand-in desktop has when supervision begins.</param>
    /// <param name="rows">The configured grid's rows, of three columns.</param>
    /// <param name="configured">The configured desktops' names and wallpapers.</param>
    public RunningSupervisor(string supervisorExecutable, string workerChannel, int desktops, int rows, params ConfiguredDesktop[] configured)
    {
        Consents.WithAutomaticReportingOff(_userData);
        Logging.ConfigureStartingNewSession(Path.Combine(_userData.Path, "logs"));
        TelemetryChannels.Begin(new TelemetryConfiguration
        {
            AutomaticReportingEnabled = false,
            UsageInformationEnabled = false,
            IsInstalledBuild = false,
            BuildVersion = "1.0.0",
            DiagnosticsDirectory = Path.Combine(_userData.Path, "logs"),
        }, Logging.SessionLog).Dispose();
        SettingsStore.Save(new AppSettings { Rows = rows, Columns = 3 });
        DesktopGridConfiguration.Load().Replace(new MachineBackground(BackgroundMode.Picture, WallpaperFit.Fit, new Colour(0, 0, 0)), configured);
        _standInDesktops.Make(desktops);

        _installedBus = EventBus.InstallForProcess(_bus);
        _desktops = new SlionsVirtualDesktops(_apartment, Windows11, _bus);
        _displays = new Win32Displays(_bus);
        var requests = new WorkerRequestSender(workerChannel);
        // Built on the UI thread, as in the product, whose start makes its main thread the UI thread.
        (Supervisor, Tray, Display) = HeadlessUi.Run(() =>
        {
            var supervisor = new SupervisorDomain(["--trace"], _apartment, _desktops, MachineBackground, _displays,
                new Shell32ForegroundFullScreenExperience(), new NoNotifyIconSettings(), requests,
                new HotkeyInterceptionSuspension(requests), _bus)
            {
                ExecutablePath = supervisorExecutable,
                Capabilities = Windows11,
            };
            supervisor.WorkerLaunched += () => Interlocked.Increment(ref _launches);
            supervisor.FailedModeEntered += () => Interlocked.Increment(ref _failedModes);
            var tray = new TrayPresence(supervisor, new Entitlement.MayRunOnTrial(TimeSpan.FromDays(20)));
            var display = new DisplayReconfigurationPolicy(supervisor);
            supervisor.WorkerLaunched += display.NoteWorkerLaunched;
            return (supervisor, tray, display);
        });
        _supervision = new Thread(() =>
        {
            try
            {
                _exitCode = Supervisor.SuperviseUntilDone();
            }
            catch (Exception failure)
            {
                _failure = failure;
            }
        }) { Name = "Quaviren.Supervision" };
        _supervision.Start();
    }

    private SupervisorDomain Supervisor { get; }

    private TrayPresence Tray { get; }

    private DisplayReconfigurationPolicy Display { get; }

    public MachineBackgroundInMemory MachineBackground { get; } = new();

    public int Launches => Volatile.Read(ref _launches);

    public int FailedModes => Volatile.Read(ref _failedModes);

    /// <summary>The stand-in desktop's virtual desktops as Windows holds them: name and wallpaper, in order.</summary>
    public static IReadOnlyList<(string Name, string Wallpaper)> WindowsDesktops =>
        [.. DesktopHost.Current.VirtualDesktops.Select(it => (it.Name, it.WallpaperPath))];

    /// <summary>Waits until <paramref name="condition"/> holds on the UI thread, which meanwhile runs its loop (its
    /// timers included), or fails after 10 s.</summary>
    public void WaitUntil(Func<bool> condition, string what)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!HeadlessUi.Run(() => RunUiLoopFor(TimeSpan.FromMilliseconds(20)) && condition()))
        {
            if (_failure is not null) throw new InvalidOperationException("Supervision failed.", _failure);
            Assert.True(DateTime.UtcNow < deadline, $"Timed out waiting until {what}.");
        }
    }

    /// <summary>Waits until <paramref name="worker"/> has been launched <paramref name="count"/> times and the supervisor
    /// has announced the latest launch (it watches for desktop and display changes from then on).</summary>
    public void WaitUntilLaunched(ScriptedWorker worker, int count) =>
        WaitUntil(() => worker.Launches.Count == count && Launches == count, $"the worker is launched {count} time(s)");

    /// <summary>Lets the UI thread run its loop for <paramref name="span"/>.</summary>
    public void Idle(TimeSpan span) => HeadlessUi.Run(() => RunUiLoopFor(span));

    private static bool RunUiLoopFor(TimeSpan span)
    {
        using var stop = new CancellationTokenSource(span);
        Dispatcher.UIThread.MainLoop(stop.Token);
        return true;
    }

    /// <summary>The tray menu's items, top to bottom, submenus left out.</summary>
    public IReadOnlyList<string> TrayMenu => Dispatcher.UIThread.CheckAccess()
        ? [.. Icon().Menu.Items.OfType<NativeMenuItem>().Select(it => it.Header!)]
        : HeadlessUi.Run(() => TrayMenu);

    /// <summary>Chooses the tray menu's item <paramref name="header"/>.</summary>
    public void Choose(string header) => HeadlessUi.Run(() =>
        ((INativeMenuItemExporterEventsImplBridge)Icon().Menu.Items.OfType<NativeMenuItem>().Single(it => it.Header == header)).RaiseClicked());

    /// <summary>Whether an open window shows a text starting with <paramref name="text"/> (waits up to 10 s).</summary>
    public bool Shows(string text)
    {
        WaitUntil(() => HeadlessUi.OpenWindows.Any(window => window.GetVisualDescendants().OfType<TextBlock>().Any(it => it.Text?.StartsWith(text) == true)), $"'{text}' shows");
        return true;
    }

    /// <summary>Waits for supervision to end and gives its exit code.</summary>
    public int Ended()
    {
        Assert.True(_supervision.Join(TimeSpan.FromSeconds(20)), "Supervision did not end.");
        return _failure is null ? _exitCode!.Value : throw new InvalidOperationException("Supervision failed.", _failure);
    }

    /// <summary>Hands a staged update to the tray's offers, as the auto-updater does once it has staged one.</summary>
    public void Offer(PendingUpdate update) =>
        ((StagedUpdateOffers)typeof(TrayPresence).GetField("_stagedUpdateOffers", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Tray)!).OfferStagedUpdateToUser(update);

    private TrayIcon Icon() => (TrayIcon)typeof(TrayPresence).GetField("_icon", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Tray)!;

    public void Dispose()
    {
        if (_supervision.IsAlive)
        {
            Supervisor.QuitForGood();
            _supervision.Join(TimeSpan.FromSeconds(20));
        }
        HeadlessUi.Run(() =>
        {
            Display.Dispose();
            Tray.Dispose();
            Dispatcher.UIThread.RunJobs();
        });
        HeadlessUi.CloseAll();
        Supervisor.Dispose();
        _displays.Dispose();
        _desktops.Dispose();
        _installedBus.Dispose();
        _apartment.Dispose();
        _standInDesktops.Dispose();
        Logging.Flush();
        _userData.Dispose();
    }

    /// <summary>The machine background as the registry-backed system would keep it, in memory.</summary>
    internal sealed class MachineBackgroundInMemory : IMachineBackgroundSystem
    {
        public List<string> Imposed { get; } = [];

        public MachineWallpaper ReadMachineWallpaper() => new(new MachineBackground(BackgroundMode.Picture, WallpaperFit.Fill, new Colour(0, 0, 0)), "");

        public void EnterPictureMode(string? picturePath) => Imposed.Add($"picture {picturePath ?? "as it is"}");

        public void EnterSolidColourMode(Colour colour) => Imposed.Add("solid colour");

        public void SetFit(WallpaperFit fit) => Imposed.Add($"fit {fit}");

        public void Dispose()
        {
        }
    }

    private sealed class NoNotifyIconSettings : INotifyIconSettings
    {
        public IReadOnlyList<INotifyIconSetting> All() => [];
    }
}

/// <summary>
/// The stand-in desktop's virtual desktops, brought to a given count for a test and given back afterwards as they
/// were: as many, with their names, and no per-desktop wallpapers.
/// </summary>
internal sealed class StandInDesktops : IDisposable
{
    private static DesktopHost Host => DesktopHost.Current;

    private readonly IReadOnlyList<string> _names = [.. Host.VirtualDesktops.Select(it => it.Name)];

    /// <summary>Leaves exactly <paramref name="count"/> desktops, removing from the end or adding there.</summary>
    public void Make(int count)
    {
        while (Host.VirtualDesktops.Count > count)
        {
            Host.RemoveVirtualDesktop(Host.VirtualDesktops[^1].Id, Host.VirtualDesktops[0].Id);
        }
        while (Host.VirtualDesktops.Count < count)
        {
            Host.CreateVirtualDesktop();
        }
    }

    public void Dispose()
    {
        Make(_names.Count);
        for (var index = 0; index < _names.Count; index++)
        {
            Host.RenameVirtualDesktop(Host.VirtualDesktops[index].Id, _names[index]);
            Host.SetVirtualDesktopWallpaper(Host.VirtualDesktops[index].Id, "");
        }
    }
}
