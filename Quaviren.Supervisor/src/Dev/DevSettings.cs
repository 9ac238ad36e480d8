using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Quaviren.Events;
using Quaviren.Foundation;
using Quaviren.Foundation.COM;
using Quaviren.Settings;
using Quaviren.Settings.Profiles;
using Quaviren.Supervisor.SettingsEditor;
using Quaviren.WindowsSubstrate.Abstractions.Displays;
using Quaviren.WindowsSubstrate.Abstractions.MachineBackgrounds;
using Quaviren.WindowsSubstrate.Abstractions.VirtualDesktops;
using Quaviren.WindowsSubstrate.Displays;
using Quaviren.WindowsSubstrate.MachineBackgrounds;
using Quaviren.WindowsSubstrate.VirtualDesktops;

namespace Quaviren.Supervisor.Dev;

/// <summary>
/// Runs just the Settings editor against REAL windows-substrate desktops, displays and machine background,
/// without booting the supervisor or the product.
/// </summary>
internal static class DevSettings
{
    public static int Run()
    {
        using StaApartmentThread staThread = new();
        using SlionsVirtualDesktops desktops = new(staThread, VirtualDesktopCapabilities.ForThisMachine(), new EventBus());
        using ShellComMachineBackgroundSystem machineBackground = new(new EventBus());
        // Installed for the whole process before the app starts, so the editor sees the real
        // displays; each substrate gets its own event bus rather than a shared one.
        using var displaysInstallation = IDisplays.InstallForProcess(new Win32Displays(new EventBus()));

        // The classic desktop lifetime blocks here until the editor window closes; the desktops,
        // background system and display installation above are disposed only after that.
        AppBuilder.Configure(() => new DevSettingsApp(desktops, machineBackground))
            .UsePlatformDetect()
            .StartWithClassicDesktopLifetime([]);
        // Always reports success; a failure while running surfaces as an exception instead.
        return 0;
    }
}

/// <summary>
/// Hosts the Settings editor as the only window, closing the process when it goes away. Profiles are kept in a
/// temporary folder.
/// </summary>
internal sealed class DevSettingsApp(IVirtualDesktops desktops, IMachineBackgroundSystem machineBackground) : Application
{
    public override void OnFrameworkInitializationCompleted()
    {
        base.OnFrameworkInitializationCompleted();
        // The Fluent theme is added after base initialisation so it is present before the window
        // is created.
        Styles.Add(new FluentAvalonia.Styling.FluentAvaloniaTheme());

        IClassicDesktopStyleApplicationLifetime desktop = (IClassicDesktopStyleApplicationLifetime)ApplicationLifetime!;
        AppSettings settings = SettingsStore.Load();
        // Profiles live under the temp folder so dev runs never touch the user's real profile
        // library, while settings still load from the real settings store.
        ProfileLibrary profiles = new(Path.Combine(Path.GetTempPath(), "quaviren-dev-settings", "profiles"));
        SettingsWindow window = new(
            settings,
            new HotkeyInterceptionSuspension(),
            DesktopBackgroundsSeed.FromSavedConfiguration(desktops, machineBackground),
            SavedDesktopConfiguration.Persist,
            profiles,
            () =>
            {
                SettingsStore.Save(settings);
            },
            () =>
            {
            });
        // Closing the editor shuts the whole process down, because it is the only window.
        window.Closed += (_, _) => desktop.Shutdown();
        window.Show();
        window.SelectWallpapersSection();
    }
}
