using Quaviren.Updating;
using Quaviren.WindowsSubstrate.Abstractions.NotificationArea;

namespace Quaviren.Supervisor.Tray;

/// <summary>
/// Carries the tray icon's promotion across an in-place update — the Explorer notify-icon settings are keyed by
/// executable path (<see cref="INotifyIconSetting.ExecutablePath"/>), and every version deploys to its own
/// directory, so without this step a user who enabled the icon (<see cref="INotifyIconSetting.IsPromoted"/>)
/// would have to re-enable it after every update: the new version's path has no entry, and Windows' default is hidden.
///
/// When this version runs without an entry of its own, it locates the nearest older installed version's entry
/// and applies that version's <see cref="INotifyIconSetting.IsPromoted"/> to its own entry — including promoting
/// it when the older version was enabled. The update's own entry may not exist yet, so the apply path polls
/// briefly for it to appear. Only executables at the install-path shape count as installed-version candidates.
/// </summary>
internal sealed class TrayIconPromotionContinuity
{
    private static readonly Compze.Internals.Logging.ILogger Log = Compze.Internals.Logging.CompzeLogger.For<TrayIconPromotionContinuity>();

    /// <summary>How long to wait for this version's own <see cref="INotifyIconSetting"/> to appear; without it
    /// nothing is carried over.</summary>
    private static readonly TimeSpan SettingAppearanceTimeout = TimeSpan.FromSeconds(15);

    private static readonly TimeSpan SettingPollInterval = TimeSpan.FromMilliseconds(250);

    private readonly INotifyIconSettings _notifyIconSettings;
    /// <summary>
    /// The version is read from this process's executable path when the instance is created.
    /// </summary>
    private readonly QuavirenVersion _runningVersion;
    private readonly bool _thisVersionAlreadyHadASetting;

    public TrayIconPromotionContinuity(INotifyIconSettings notifyIconSettings)
        : this(notifyIconSettings, QuavirenVersion.OfExecutable(Environment.ProcessPath))
    {
    }

    /// <summary>For a given running version (the public constructor reads this process's).</summary>
    internal TrayIconPromotionContinuity(INotifyIconSettings notifyIconSettings, QuavirenVersion runningVersion)
    {
        _notifyIconSettings = notifyIconSettings;
        _runningVersion = runningVersion;
        // Captured at construction, before any update-time entry could appear, so a setting
        // created later for this version still leads to inheritance.
        _thisVersionAlreadyHadASetting = SettingFor(_runningVersion) is not null;
    }

    /// <summary>Carries the previous version's promotion to this one in the background. A no-op outside an
    /// installed build and for a version that already had its own setting when this instance was created.</summary>
    public void RestorePromotionForNewVersion()
    {
        if (!AutoUpdater.ThisIsAnInstalledBuild)
            return;

        if (_thisVersionAlreadyHadASetting)
            return;

        // Runs off the caller's thread because of the polling; a fault is only logged and never
        // surfaces to the caller.
        _ = Task.Run(InheritPreviousVersionsPromotion).ContinueWith(
            it => Log.Error(it.Exception, "Carrying the tray icon's promotion across the update failed", nameof(RestorePromotionForNewVersion)),
            TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// Takes the promotion of the nearest older installed version and applies it to this version's
    /// entry, waiting up to 15 seconds for that entry to appear.
    /// </summary>
    internal async Task InheritPreviousVersionsPromotion()
    {
        // The nearest older version present among the installed versions' settings.
        VersionedIconSetting? previous = MostRecentPreviousVersion();
        if (previous is null)
        {
            Log.Info($"Tray promotion: {_runningVersion} is a first install; leaving the icon at Windows' default (hidden).", nameof(InheritPreviousVersionsPromotion));
            return;
        }

        INotifyIconSetting? own = await AwaitThisVersionsSetting();
        if (own is null)
        {
            Log.Warning($"Tray promotion: {_runningVersion}'s icon setting never appeared; cannot carry {previous.Version}'s promotion forward.", nameof(InheritPreviousVersionsPromotion));
            return;
        }

        // IsPromoted is copied either way, so a previous version that was hidden leaves this one
        // hidden as well.
        own.SetPromoted(previous.Setting.IsPromoted);
        Log.Info($"Tray promotion: {_runningVersion} inherited IsPromoted={previous.Setting.IsPromoted} from {previous.Version}.", nameof(InheritPreviousVersionsPromotion));
    }

    /// <summary>
    /// Only strictly older versions count; for example, with 1.2 and 1.4 installed and 1.5 running,
    /// 1.4 is chosen. Nothing newer is ever used.
    /// </summary>
    private VersionedIconSetting? MostRecentPreviousVersion() => InstalledSupervisorSettings()
        .Where(it => it.Version < _runningVersion)
        .OrderByDescending(it => it.Version)
        .FirstOrDefault();

    /// <summary>
    /// The settings are enumerated afresh on every call; the poll loop depends on this to see an
    /// entry that appears later.
    /// </summary>
    private INotifyIconSetting? SettingFor(QuavirenVersion version) =>
        InstalledSupervisorSettings().FirstOrDefault(it => it.Version == version)?.Setting;

    /// <summary>Every stored icon setting whose executable is a supervisor at an installed version's path.</summary>
    private IEnumerable<VersionedIconSetting> InstalledSupervisorSettings() =>
        // Select lifts each setting (possibly null) into a Version-keyed carrier; OfType then drops the nulls.
        _notifyIconSettings.All()
            .Select<INotifyIconSetting, VersionedIconSetting?>(setting =>
            {
                QuavirenVersion? version = VersionOf(setting);
                return version is null ? null : new VersionedIconSetting(setting, version);
            })
            .OfType<VersionedIconSetting>();

    /// <summary>
    /// Returns null for any path that is not shaped like an installed supervisor, so development
    /// builds and other programs are never treated as versions.
    /// </summary>
    private static QuavirenVersion? VersionOf(INotifyIconSetting setting)
    {
        // `…\app\{version}\Supervisor\Quaviren.Supervisor.exe`.
        var segments = setting.ExecutablePath.Split('\\', '/');
        // At least four segments are needed so that indexes ^1 to ^4 exist.
        if (segments.Length < 4)
            return null;
        if (!segments[^1].Equals("Quaviren.Supervisor.exe", StringComparison.OrdinalIgnoreCase) ||
            !segments[^2].Equals("Supervisor", StringComparison.OrdinalIgnoreCase) ||
            !segments[^4].Equals("app", StringComparison.OrdinalIgnoreCase))
            return null;

        // The folder between app and Supervisor is the version; a name that cannot be parsed
        // yields null.
        return QuavirenVersion.IfValid(segments[^3]);
    }

    private async Task<INotifyIconSetting?> AwaitThisVersionsSetting()
    {
        var waited = TimeSpan.Zero;

        // At 250 ms steps this makes about 60 checks before the 15-second timeout.
        while (waited < SettingAppearanceTimeout)
        {
            if (SettingFor(_runningVersion) is { } setting)
                return setting;

            await Task.Delay(SettingPollInterval);
            waited += SettingPollInterval;
        }

        // Covers an entry that appeared during the final delay.
        return SettingFor(_runningVersion); // one last look at the deadline
    }

    private sealed record VersionedIconSetting(INotifyIconSetting Setting, QuavirenVersion Version);
}
