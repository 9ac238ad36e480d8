// Stand-in for the shell's virtual desktops as Windows applies them to windows: the list of desktops,
// the current one, each window's desktop, and the DWM cloaking of windows on other desktops.
using Vanara.PInvoke;

namespace Vanara.Windows.Host;

/// <summary>A virtual desktop: its id, name and wallpaper (empty: the machine wallpaper).</summary>
public sealed record HostVirtualDesktop(Guid Id, string Name, string WallpaperPath);

/// <summary>What happened to the virtual desktops.</summary>
public enum VirtualDesktopChangeKind
{
    Created,
    Removed,
    Renamed,
    Moved,
    WallpaperChanged,
    Switched,
    WindowMoved,
}

/// <summary>One change to the virtual desktops; <see cref="Window"/> is set for <see cref="VirtualDesktopChangeKind.WindowMoved"/>.</summary>
public sealed record VirtualDesktopChange(VirtualDesktopChangeKind Kind, Guid DesktopId, Guid? PreviousDesktopId = null, HWND Window = default);

public sealed partial class DesktopHost
{
    private sealed class VirtualDesktopState(Guid id, string name)
    {
        internal readonly Guid Id = id;
        internal string Name = name;
        internal string Wallpaper = "";
    }

    private readonly List<VirtualDesktopState> _desktops = [];
    private Guid _currentDesktop;

    /// <summary>Raised after each change to the virtual desktops (outside the host's lock).</summary>
    public event Action<VirtualDesktopChange>? VirtualDesktopsChanged;

    /// <summary>The virtual desktops in order.</summary>
    public IReadOnlyList<HostVirtualDesktop> VirtualDesktops
    {
        get
        {
            lock (Sync) return [.. _desktops.Select(it => new HostVirtualDesktop(it.Id, it.Name, it.Wallpaper))];
        }
    }

    /// <summary>The id of the desktop the user is on.</summary>
    public Guid CurrentVirtualDesktop
    {
        get
        {
            lock (Sync) return _currentDesktop;
        }
    }

    /// <summary>Adds a desktop at the end (named "Desktop N" when no name is given) and returns its id.</summary>
    public Guid CreateVirtualDesktop(string? name = null)
    {
        VirtualDesktopState desktop;
        lock (Sync)
        {
            desktop = new VirtualDesktopState(Guid.NewGuid(), string.IsNullOrWhiteSpace(name) ? $"Desktop {_desktops.Count + 1}" : name);
            _desktops.Add(desktop);
            DesktopLog.Write($"virtual desktop created: \"{desktop.Name}\" ({_desktops.Count} desktops)");
        }
        VirtualDesktopsChanged?.Invoke(new VirtualDesktopChange(VirtualDesktopChangeKind.Created, desktop.Id));
        return desktop.Id;
    }

    /// <summary>Removes a desktop; its windows go to <paramref name="fallback"/>, which becomes current if the removed one was.</summary>
    public void RemoveVirtualDesktop(Guid id, Guid fallback)
    {
        if (id == fallback) throw new ArgumentException("A desktop cannot fall back to itself.", nameof(fallback));
        List<VirtualDesktopChange> changes = [];
        lock (Sync)
        {
            var removed = DesktopLocked(id);
            DesktopLocked(fallback);
            if (_currentDesktop == id) changes.Add(SwitchLocked(fallback));
            using (ActAs(ShellProcessId, ShellThreadId))
            {
                var cloakedBefore = TopLevelCloaks();
                foreach (var window in _windows.Values.Where(it => it.DesktopId == id)) window.DesktopId = fallback;
                RaiseCloakChangesLocked(cloakedBefore);
            }
            _desktops.Remove(removed);
            DesktopLog.Write($"virtual desktop removed: \"{removed.Name}\" ({_desktops.Count} desktops)");
            changes.Add(new VirtualDesktopChange(VirtualDesktopChangeKind.Removed, id, fallback));
        }
        foreach (var change in changes) VirtualDesktopsChanged?.Invoke(change);
    }

    public void RenameVirtualDesktop(Guid id, string name)
    {
        lock (Sync)
        {
            var desktop = DesktopLocked(id);
            DesktopLog.Write($"virtual desktop renamed: \"{desktop.Name}\" -> \"{name}\"");
            desktop.Name = name;
        }
        VirtualDesktopsChanged?.Invoke(new VirtualDesktopChange(VirtualDesktopChangeKind.Renamed, id));
    }

    /// <summary>Moves a desktop to another place (0-based) in the order.</summary>
    public void MoveVirtualDesktop(Guid id, int index)
    {
        lock (Sync)
        {
            var desktop = DesktopLocked(id);
            if (index < 0 || index >= _desktops.Count) throw new ArgumentOutOfRangeException(nameof(index), $"There is no place {index} among {_desktops.Count} desktops.");
            _desktops.Remove(desktop);
            _desktops.Insert(index, desktop);
            DesktopLog.Write($"virtual desktop moved: \"{desktop.Name}\" to place {index + 1} of {_desktops.Count}");
        }
        VirtualDesktopsChanged?.Invoke(new VirtualDesktopChange(VirtualDesktopChangeKind.Moved, id));
    }

    /// <summary>Sets a desktop's own wallpaper; it shows on every monitor whenever that desktop is current.</summary>
    public void SetVirtualDesktopWallpaper(Guid id, string path)
    {
        lock (Sync)
        {
            var desktop = DesktopLocked(id);
            desktop.Wallpaper = path;
            DesktopLog.Write($"virtual desktop wallpaper: \"{desktop.Name}\" -> {path}");
            if (id == _currentDesktop && path.Length > 0) SetWallpaperLocked(null, path);
        }
        VirtualDesktopsChanged?.Invoke(new VirtualDesktopChange(VirtualDesktopChangeKind.WallpaperChanged, id));
    }

    /// <summary>Makes a desktop current: windows on other desktops are cloaked, the foreground moves onto it.</summary>
    public void SwitchVirtualDesktop(Guid id)
    {
        VirtualDesktopChange? change;
        lock (Sync)
        {
            DesktopLocked(id);
            change = id == _currentDesktop ? null : SwitchLocked(id);
        }
        if (change is not null) VirtualDesktopsChanged?.Invoke(change);
    }

    /// <summary>Moves a top-level window (with the windows it owns) to a desktop.</summary>
    public void MoveWindowToVirtualDesktop(HWND window, Guid id)
    {
        Guid previous;
        lock (Sync)
        {
            var target = Find(window) ?? throw new ArgumentException($"0x{(long)window.DangerousGetHandle():X} is not a window.", nameof(window));
            var desktop = DesktopLocked(id);
            var top = TopLevelOf(target);
            previous = top.DesktopId;
            if (previous == id) return;
            using var _ = ActAs(ShellProcessId, ShellThreadId);
            var cloakedBefore = TopLevelCloaks();
            top.DesktopId = id;
            RaiseCloakChangesLocked(cloakedBefore);
            if (IsSeen(top) || previous == _currentDesktop)
                DesktopLog.Write($"window moved to virtual desktop: {Describe(top)} -> \"{desktop.Name}\"");
            if (Foreground is { } foreground && CloakFlagsOf(foreground) != 0) ActivateNextLocked();
        }
        VirtualDesktopsChanged?.Invoke(new VirtualDesktopChange(VirtualDesktopChangeKind.WindowMoved, id, previous, window));
    }

    /// <summary>The desktop a window is on; <see cref="Guid.Empty"/> for windows shown on every desktop (shell, tool windows).</summary>
    public Guid WindowVirtualDesktop(HWND window)
    {
        lock (Sync)
        {
            var target = Find(window) ?? throw new ArgumentException($"0x{(long)window.DangerousGetHandle():X} is not a window.", nameof(window));
            return DesktopOfLocked(target);
        }
    }

    private VirtualDesktopState DesktopLocked(Guid id) =>
        _desktops.FirstOrDefault(it => it.Id == id) ?? throw new ArgumentException($"There is no virtual desktop {id}.", nameof(id));

    private VirtualDesktopChange SwitchLocked(Guid id)
    {
        var previous = _currentDesktop;
        using var _ = ActAs(ShellProcessId, ShellThreadId);
        var cloakedBefore = TopLevelCloaks();
        _currentDesktop = id;
        var desktop = DesktopLocked(id);
        DesktopLog.Write($"virtual desktop switched: \"{desktop.Name}\" ({_desktops.IndexOf(desktop) + 1} of {_desktops.Count})");
        RaiseCloakChangesLocked(cloakedBefore);
        if (desktop.Wallpaper.Length > 0) SetWallpaperLocked(null, desktop.Wallpaper);
        if (Foreground is null || CloakFlagsOf(Foreground) != 0) ActivateNextLocked();
        return new VirtualDesktopChange(VirtualDesktopChangeKind.Switched, id, previous);
    }

    private Dictionary<HostWindow, uint> TopLevelCloaks() => Root.Children.ToDictionary(it => it, CloakFlagsOf);

    private void RaiseCloakChangesLocked(Dictionary<HostWindow, uint> before)
    {
        foreach (var (window, flags) in before)
        {
            var now = CloakFlagsOf(window);
            if ((flags == 0) != (now == 0))
                RaiseLocked(now == 0 ? User32.EventConstant.EVENT_OBJECT_UNCLOAKED : User32.EventConstant.EVENT_OBJECT_CLOAKED, window);
        }
    }

    /// <summary>The desktop of a window: the one its top-level root owner was put on, when the shell manages that window.</summary>
    internal Guid DesktopOfLocked(HostWindow window)
    {
        var root = TopLevelOf(window);
        while (root.Owner is { Destroyed: false } owner) root = owner;
        var managed = IsTopLevel(root) && !IsShell(root) && !root.HasEx(Ws.ExToolWindow) && !root.MessageOnly;
        return managed ? root.DesktopId : Guid.Empty;
    }

    /// <summary>DWMWA_CLOAK: an app cloaks (or uncloaks) one of its own top-level windows.</summary>
    internal HRESULT SetAppCloakLocked(HostWindow window, bool cloak)
    {
        if (!IsOwn(window)) return HRESULT.E_ACCESSDENIED;
        if (!IsTopLevel(window)) return HRESULT.E_INVALIDARG;
        if (window.AppCloaked == cloak) return HRESULT.S_OK;
        var seenBefore = IsSeen(window);
        var cloakedBefore = CloakFlagsOf(window) != 0;
        window.AppCloaked = cloak;
        if (cloakedBefore != (CloakFlagsOf(window) != 0))
            RaiseLocked(cloak ? User32.EventConstant.EVENT_OBJECT_CLOAKED : User32.EventConstant.EVENT_OBJECT_UNCLOAKED, window);
        if (seenBefore && !IsSeen(window)) DesktopLog.Write($"window hidden: {Describe(window)} (cloaked)");
        else if (!seenBefore && IsSeen(window)) DesktopLog.Write($"window shown: {Describe(window)} at {Describe(window.Rect)} (uncloaked)");
        if (cloak && Foreground == window) ActivateNextLocked(except: window);
        return HRESULT.S_OK;
    }

    /// <summary>DWMWA_CLOAKED: 1 cloaked by its app, 2 by the shell (another desktop), 4 inherited from the top-level window.</summary>
    internal uint CloakFlagsOf(HostWindow window)
    {
        var top = TopLevelOf(window);
        var desktop = DesktopOfLocked(top);
        var flags = (top.AppCloaked ? 1u : 0u) | (desktop != Guid.Empty && desktop != _currentDesktop ? 2u : 0u);
        return window != top && flags != 0 ? flags | 4u : flags;
    }
}
