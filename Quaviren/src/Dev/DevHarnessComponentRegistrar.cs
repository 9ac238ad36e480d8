/*
 * Registers the dev harness's own overrides on top of the regular registrar: the app settings
 * singleton, built from the stored settings with harness-only changes, and an application root
 * that runs the diagnostic `DevHarness` with whichever overlay controller the options pick. Both
 * registration methods return this registrar so calls can be chained, and `Clone` carries the same
 * options into the copy.
 */
using Quaviren.Composition.Mirrors.Desktops;
using Quaviren.Core.Threading;
using Quaviren.Desktops.Grid;
using Quaviren.Desktops.Windows;
using Quaviren.Settings;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Compze.DependencyInjection;
using Compze.DependencyInjection.Abstractions;
using Compze.Utilities.Monads;
using Quaviren.Overlay;
using Quaviren.Overlay.PerMonitor;
using Quaviren.Overlay.Stitched;
using Quaviren.Settings.Animations;

namespace Quaviren.Dev;

/// <summary>
/// The overlay plus the diagnostic UI, in one process with one loop (see `DevHarness`). It picks the
/// world controller (<see cref="DevHarnessOptions.PerMonitorWorld" />), so the harness works against
/// either one rather than the stitched world alone.
/// </summary>
internal class DevHarnessComponentRegistrar : QuavirenComponentRegistrar
{
    private readonly DevHarnessOptions _devHarnessOptions;

    public DevHarnessComponentRegistrar(DevHarnessOptions devHarnessOptions)
    {
        _devHarnessOptions = devHarnessOptions;
    }

    public override IComponentRegistrar Clone() => new DevHarnessComponentRegistrar(_devHarnessOptions);

    public override QuavirenComponentRegistrar RegisterAppSettings()
    {
        // One singleton serves both `AppSettings` and `IOverlayConfiguration`, and `Pipe` hands
        // back this registrar instead of whatever `Register` returns.
        return base.Register(
                Singleton.For<AppSettings, IOverlayConfiguration>()
                    .CreatedBy(LoadSettingsForHarness))
            .Pipe(it => this);
    }

    public override QuavirenComponentRegistrar RegisterApplicationRoot()
    {
        return base.Register(
                Singleton.For<IApplicationRoot>().CreatedBy((IRootResolver resolver, DesktopGrid desktopGrid,
                        ForegroundSeizer foregroundSeizer, DesktopMonitorMirrorCache cache,
                        VirtualScreen virtualScreen, IUiThread uiThread)
                    => new DevHarness(_devHarnessOptions, desktopGrid, foregroundSeizer, cache,
                        ResolveChosenWorldController(resolver), virtualScreen, uiThread)))
            .Pipe(it => this);
    }

    /// <summary>
    /// Only the chosen controller is resolved here, so the other world controller is not built for
    /// the harness root.
    /// </summary>
    private OverlayController ResolveChosenWorldController(IRootResolver resolver)
    {
        return _devHarnessOptions.PerMonitorWorld
            ? resolver.Resolve<PerMonitorOverlayController>()
            : resolver.Resolve<StitchedOverlayController>();
    }

    private AppSettings LoadSettingsForHarness()
    {
        // The stored settings are loaded first, and the freeze option then overrides them on the
        // returned object.
        var settings = SettingsStore.Load();
        if (_devHarnessOptions.FreezeSettleDrop)
        {
            // The long duration keeps the settle in flight for a screenshot to catch.
            settings.EnableAnimations = true;
            settings.AnimateWindowDropSettle = true;
            // The settle settings are read, changed and assigned back through the property, which
            // keeps the change whether the setting is a value or a reference.
            var settle = settings.WindowDropSettle;
            settle.Duration = TimeSpan.FromMilliseconds(5000);
            settings.WindowDropSettle = settle;
        }

        return settings;
    }
}
