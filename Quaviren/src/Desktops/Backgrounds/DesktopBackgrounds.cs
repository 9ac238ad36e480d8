using Quaviren.Desktops.Backgrounds.Wallpapers;
using Quaviren.Settings.Desktops;
using Quaviren.WindowsSubstrate.Abstractions.MachineBackgrounds;
using Quaviren.WindowsSubstrate.Abstractions.VirtualDesktops;

namespace Quaviren.Desktops.Backgrounds;

/// <summary>
/// The backgrounds of every desktop - a per-desktop picture over one machine-wide fallback.
///
/// The per-desktop picture comes from the grid configuration, looked up by the desktop's
/// position. The machine-wide picture, solid colour and fit are read off Windows and
/// cached; the cache is refreshed either off the calling thread
/// (<see cref="RefreshMachineWallpaper"/>) or synchronously (<see cref="RefreshNow"/>).
/// </summary>
internal sealed class DesktopBackgrounds
{
    /// <summary>
    /// The desktops are looked up by position, so a desktop's own picture follows its index, not
    /// its identity.
    /// </summary>
    private readonly IVirtualDesktops _desktops;
    private readonly DesktopGridConfiguration _configuration;
    private readonly IMachineBackgroundSystem _machineBackground;
    /// <summary>
    /// Guarded by _machineLock; read and replaced whole, so a reader sees one consistent picture,
    /// colour, fit and mode.
    /// </summary>
    private MachineWallpaper _machine;
    private readonly Lock _machineLock = new();
    /// <summary>
    /// Set and cleared only under _machineLock; true while one background re-read loop is running.
    /// </summary>
    private bool _refreshingMachineWallpaper;
    /// <summary>
    /// Set when a refresh is asked for while the loop runs, so the loop reads Windows once more
    /// before it stops.
    /// </summary>
    private bool _machineWallpaperChangedAgain;
    private bool _isRendering;

    /// <summary>
    /// The machine background was re-read and is genuinely not what was cached before.
    /// </summary>
    public event Action? MachineBackgroundChanged;

    public DesktopBackgrounds(IVirtualDesktops desktops,
                               DesktopGridConfiguration configuration,
                               IMachineBackgroundSystem machineBackground)
    {
        _desktops = desktops;
        _configuration = configuration;
        _machineBackground = machineBackground;
        // Windows is read outside the lock, so a slow COM call never holds it.
        MachineWallpaper machine = _machineBackground.ReadMachineWallpaper();
        using (_machineLock.EnterScope()) { _machine = machine; }
    }

    /// <summary>
    /// The machine-wide picture, solid colour and fit, as the cached value currently holds
    /// them.
    /// </summary>
    public MachineWallpaper Machine
    {
        get { using (_machineLock.EnterScope()) { return _machine; } }
    }

    /// <summary>
    /// The background one desktop should be shown, as the current rules combine it.
    /// </summary>
    public DesktopBackground For(DesktopId desktop)
    {
        MachineWallpaper machine;
        // The cached value is copied under the lock, and the combining happens outside it.
        using (_machineLock.EnterScope()) { machine = _machine; }
        return machine.CombinedWith(OwnPictureOf(desktop));
    }

    /// <summary>
    /// The picture the configuration assigns to the desktop's position, or nothing when it
    /// has none or when the desktop is not found.
    /// </summary>
    private string? OwnPictureOf(DesktopId desktop)
    {
        // A negative index means the desktop is unknown, and it falls back to the machine picture.
        int position = _desktops.IndexOf(desktop);
        return position < 0 ? null : _configuration.WallpaperAt(position);
    }

    /// <summary>
    /// True once rendering of the desktops has started.
    /// </summary>
    public bool IsRendering => _isRendering;

    public void StartRendering() => _isRendering = true;

    /// <summary>
    /// Re-read the machine wallpaper off Windows, off the calling thread. One re-requested
    /// while this is still running is remembered and answered once more rather than run
    /// twice. Listeners are told only when the picture is genuinely not what was cached.
    /// </summary>
    public void RefreshMachineWallpaper()
    {
        using (_machineLock.EnterScope())
        {
            // A request that arrives mid-read is folded into the running loop instead of starting
            // a second thread.
            if (_refreshingMachineWallpaper)
            {
                _machineWallpaperChangedAgain = true;
                return;
            }
            _refreshingMachineWallpaper = true;
        }
        // Listeners are raised on a thread-pool thread, not the caller's.
        Task.Run(ReadMachineWallpaperUntilSettled);
    }

    /// <summary>
    /// Re-read the machine wallpaper now, synchronously, replacing the cache.
    ///
    /// Listeners are told only when the picture is genuinely not what was cached.
    /// </summary>
    public void RefreshNow()
    {
        MachineWallpaper read = _machineBackground.ReadMachineWallpaper();
        bool genuine;
        using (_machineLock.EnterScope())
        {
            // The comparison and the replacement share one lock scope, so a concurrent refresh
            // cannot slip between them.
            genuine = read.IsGenuineChangeFrom(_machine);
            _machine = read;
        }
        // Raised outside the lock so a handler that reads Machine or For cannot deadlock.
        if (genuine) MachineBackgroundChanged?.Invoke();
    }

    private void ReadMachineWallpaperUntilSettled()
    {
        // This accumulates over every pass, so a change seen in an early pass is still reported
        // even if a later read matches the cache.
        bool genuine = false;
        while (true)
        {
            MachineWallpaper read;
            try { read = _machineBackground.ReadMachineWallpaper(); }
            catch
            {
                // A failed read ends the loop, so the next request starts a new one.
                using (_machineLock.EnterScope()) { _refreshingMachineWallpaper = false; }
                throw;
            }
            using (_machineLock.EnterScope())
            {
                genuine |= read.IsGenuineChangeFrom(_machine);
                _machine = read;
                // The flag is checked and the running state cleared in the same scope as the
                // request check in RefreshMachineWallpaper, so no request is lost between the last
                // read and stopping.
                if (!_machineWallpaperChangedAgain)
                {
                    _refreshingMachineWallpaper = false;
                    break;
                }
                _machineWallpaperChangedAgain = false;
            }
        }
        if (genuine) MachineBackgroundChanged?.Invoke();
    }
}
