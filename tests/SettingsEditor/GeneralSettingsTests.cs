using System.IO.Pipes;
using System.Reflection;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using FluentAvalonia.UI.Controls;
using Quaviren.Events;
using Quaviren.Foundation;
using Quaviren.Foundation.Appearance;
using Quaviren.Foundation.COM;
using Quaviren.Licensing;
using Quaviren.Settings;
using Quaviren.Supervisor.SettingsEditor;
using Quaviren.Supervisor.Tray;
using Quaviren.Tests.Supervisor;
using Quaviren.WindowsSubstrate.Abstractions.MachineBackgrounds;
using Quaviren.WindowsSubstrate.Abstractions.NotificationArea;
using Quaviren.WindowsSubstrate.Abstractions.VirtualDesktops;
using Quaviren.WindowsSubstrate.Displays;
using Quaviren.WindowsSubstrate.ShellState;
using Quaviren.WindowsSubstrate.VirtualDesktops;
using static Quaviren.Tests.SettingsEditor.EditorUi;
using SupervisorDomain = Quaviren.Supervisor.Supervision.Supervisor;
using TrayIcon = Quaviren.Supervisor.Tray.TrayIcon;

namespace Quaviren.Tests.SettingsEditor;

public sealed class GeneralSettingsTests
{
    [Fact]
    public void From_the_tray_hotkeys_animations_and_overlay_options_are_saved_to_settings_json_and_kept_and_an_unreadable_duration_saves_nothing()
    {
        using var user = new EditorUser();
        // Built on the UI thread, as in the product, whose start makes its main thread the UI thread.
        using var supervisor = HeadlessUi.Run(() => new TraySupervisor());
        var tray = HeadlessUi.Run(() => new TrayPresence(supervisor.Supervisor, new Entitlement.MayRunOnTrial(TimeSpan.FromDays(20))));
        try
        {
            var window = OpenSettingsFromTheTray(tray);
            HeadlessUi.Run(() =>
            {
                window.NavView.SelectedItem = window.HotkeysNavItem;
                Settle();
                var toggleGrid = Visible<ChordCaptureBox>(window)[8];
                Click(window, toggleGrid);
                window.KeyPress(Key.LeftCtrl, RawInputModifiers.Control, PhysicalKey.ControlLeft, null);
                window.KeyPress(Key.G, RawInputModifiers.Control | RawInputModifiers.Alt, PhysicalKey.G, "g");
                Settle();
                Assert.Equal("Ctrl+Alt+G", toggleGrid.Text);

                window.NavView.SelectedItem = window.AnimationsNavItem;
                Settle();
                Visible<ToggleSwitch>(window).Last().IsChecked = false; // glide windows into place on drop
                var times = Visible<TextBox>(window);
                Type(times[0], "600");   // left / right slide
                Type(times[3], "");      // up / down slide

                window.NavView.SelectedItem = window.DesktopsNavItem;
                Settle();
                Type(Visible<TextBox>(window)[2], "20"); // the overlay's desktop margin
                Press(window, "OK");
                Assert.Contains(Texts(window), text => text.StartsWith("Each animation's duration must be a whole number of milliseconds from 50 to 5000"));
            });
            Assert.False(File.Exists(EditorUser.ProfileFile("settings.json")));

            HeadlessUi.Run(() => Press(window, "OK")); // the warning's
            HeadlessUi.WaitUntil(() => !Visible<FAContentDialog>(window).Any(), "the warning has closed");
            HeadlessUi.Run(() =>
            {
                window.NavView.SelectedItem = window.AnimationsNavItem;
                Settle();
                Type(Visible<TextBox>(window)[3], "450");
                Press(window, "OK");
                Assert.False(window.IsVisible);
            });
            Assert.Equal([WorkerRequestChannel.HotkeyInterceptionSuspended, WorkerRequestChannel.HotkeyInterceptionResumed], supervisor.HeardByWorker(2));
            var saved = JsonDocument.Parse(File.ReadAllText(EditorUser.ProfileFile("settings.json"))).RootElement;
            Assert.Equal("G", saved.GetProperty("ToggleGrid").GetProperty("Key").GetString());
            Assert.Equal(600, saved.GetProperty("SlideHorizontal").GetProperty("Duration").GetInt32());
            Assert.Equal(20, saved.GetProperty("DesktopMargin").GetDouble());
            Assert.False(saved.GetProperty("AnimateWindowDropSettle").GetBoolean());

            var reopened = OpenSettingsFromTheTray(tray);
            HeadlessUi.Run(() =>
            {
                reopened.NavView.SelectedItem = reopened.HotkeysNavItem;
                Settle();
                Assert.Equal("Ctrl+Alt+G", Visible<ChordCaptureBox>(reopened)[8].Text);
                reopened.NavView.SelectedItem = reopened.AnimationsNavItem;
                Settle();
                Assert.Equal(["600", "3", "0", "450"], Visible<TextBox>(reopened).Take(4).Select(it => it.Text));
                Assert.False(Visible<ToggleSwitch>(reopened).Last().IsChecked);
            });
        }
        finally
        {
            HeadlessUi.Run(tray.Dispose);
        }
    }

    /// <summary>Chooses Settings in the tray icon's menu and hands back the editor it opens.</summary>
    private static SettingsWindow OpenSettingsFromTheTray(TrayPresence tray) => HeadlessUi.Run(() =>
    {
        var icon = (TrayIcon)typeof(TrayPresence).GetField("_icon", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(tray)!;
        var settings = icon.Menu.Items.OfType<NativeMenuItem>().Single(it => it.Header == "Settings");
        ((INativeMenuItemExporterEventsImplBridge)settings).RaiseClicked();
        Settle();
        return (SettingsWindow)HeadlessUi.WindowTitled("Quaviren — Settings");
    });

    /// <summary>
    /// The supervisor the tray belongs to, over the stand-in desktop: its virtual desktops on an apartment thread,
    /// its displays, and a worker's end of the request channel that records what it hears. Explorer's tray
    /// settings and the machine background's mode live in the Windows registry, which this host lacks, so those two
    /// are kept in memory here.
    /// </summary>
    private sealed class TraySupervisor : IDisposable
    {
        private readonly string _channel = $"Quaviren.WorkerRequests.Test.{Guid.NewGuid():N}";
        private readonly List<string> _heard = [];
        private readonly CancellationTokenSource _stop = new();
        private readonly Task _worker;
        private readonly StaApartmentThread _apartment = new();
        private readonly EventBus _bus = new();
        private readonly IDisposable _installedBus;
        private readonly SlionsVirtualDesktops _desktops;
        private readonly Win32Displays _displays;

        public TraySupervisor()
        {
            _installedBus = EventBus.InstallForProcess(_bus);
            _desktops = new SlionsVirtualDesktops(_apartment, new VirtualDesktopCapabilities(22631), _bus);
            _displays = new Win32Displays(_bus);
            _worker = Task.Run(Listen);
            var requests = new WorkerRequestSender(_channel);
            Supervisor = new SupervisorDomain([], _apartment, _desktops, new MachineBackgroundInMemory(), _displays,
                new Shell32ForegroundFullScreenExperience(), new NoNotifyIconSettings(), requests,
                new HotkeyInterceptionSuspension(requests), _bus);
        }

        public SupervisorDomain Supervisor { get; }

        /// <summary>The first <paramref name="count"/> messages the worker heard, waiting up to 10 s for them.</summary>
        public List<string> HeardByWorker(int count)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (DateTime.UtcNow < deadline && Heard().Count < count)
            {
                Thread.Sleep(20);
            }
            return Heard();
        }

        private List<string> Heard()
        {
            lock (_heard)
            {
                return [.. _heard];
            }
        }

        private async Task Listen()
        {
            while (!_stop.IsCancellationRequested)
            {
                await using var pipe = new NamedPipeServerStream(_channel, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                try
                {
                    await pipe.WaitForConnectionAsync(_stop.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                var line = await new StreamReader(pipe).ReadLineAsync();
                lock (_heard)
                {
                    _heard.Add(line!);
                }
            }
        }

        public void Dispose()
        {
            _stop.Cancel();
            _worker.Wait(TimeSpan.FromSeconds(5));
            Supervisor.Dispose();
            _displays.Dispose();
            _desktops.Dispose();
            _installedBus.Dispose();
            _apartment.Dispose();
        }
    }

    private sealed class MachineBackgroundInMemory : IMachineBackgroundSystem
    {
        public MachineWallpaper ReadMachineWallpaper() => new(new MachineBackground(BackgroundMode.Picture, WallpaperFit.Fill, new Colour(30, 60, 90)), "");
        public void EnterPictureMode(string picturePath) => throw new NotSupportedException();
        public void EnterSolidColourMode(Colour colour) => throw new NotSupportedException();
        public void SetFit(WallpaperFit fit) => throw new NotSupportedException();
        public void Dispose() { }
    }

    private sealed class NoNotifyIconSettings : INotifyIconSettings
    {
        public IReadOnlyList<INotifyIconSetting> All() => [];
    }
}
