using System.ComponentModel;
using System.Runtime.InteropServices;
using Compze.Internals.Logging;
using Quaviren.Events;
using Quaviren.Foundation.COM;
using Quaviren.Foundation.Infrastructure;
using Quaviren.WindowsSubstrate.Abstractions.Events.Windows;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Vanara.PInvoke;
using static Vanara.PInvoke.User32;

namespace Quaviren.WindowsSubstrate.WinEventReports;

/// <summary>
/// Transcribes Windows' WinEvents about top-level windows — creation, destruction, moves and resizes, cloaking,
/// minimizing and becoming the foreground window — into <see cref="IWinEventReport"/>s on the event bus. The
/// hooks live on a thread of the publisher's own, whose message loop Windows delivers the events through, so
/// reports are published on that thread.
/// </summary>
[AntiCorruptionLayer]
public sealed class WinEventHookReportPublisher : IWinEventReportPublisher
{
    private static readonly ILogger Log = CompzeLogger.For<WinEventHookReportPublisher>();

    /// <summary>CHILDID_SELF: the event is about the window itself, not one of its accessible children.</summary>
    private const int ChildIdSelf = 0;

    /// <summary>The event ranges hooked; the events between them are about things no report covers.</summary>
    private static readonly (EventConstant Min, EventConstant Max)[] HookedRanges =
    [
        (EventConstant.EVENT_SYSTEM_FOREGROUND, EventConstant.EVENT_SYSTEM_FOREGROUND),
        (EventConstant.EVENT_SYSTEM_MINIMIZESTART, EventConstant.EVENT_SYSTEM_MINIMIZEEND),
        (EventConstant.EVENT_OBJECT_CREATE, EventConstant.EVENT_OBJECT_DESTROY),
        (EventConstant.EVENT_OBJECT_LOCATIONCHANGE, EventConstant.EVENT_OBJECT_LOCATIONCHANGE),
        (EventConstant.EVENT_OBJECT_CLOAKED, EventConstant.EVENT_OBJECT_UNCLOAKED),
    ];

    private readonly EventBus _eventBus;
    private readonly StaApartmentThread _hookThread = new();
    private readonly WinEventProc _onWinEvent;
    private readonly List<SafeHWINEVENTHOOK> _hooks = [];

    /// <summary>
    /// The top-level windows seen to exist, so that a destruction is reported for those only: a destroyed
    /// window can no longer be asked whether it was top-level. Touched on the hook thread only.
    /// </summary>
    private readonly HashSet<HWND> _topLevelWindows = [];

    private int _shutDown;

    public WinEventHookReportPublisher(EventBus eventBus)
    {
        _eventBus = eventBus;
        // Held in a field: Windows calls it until the hooks are removed.
        _onWinEvent = OnWinEvent;
        _hookThread.Run(() =>
        {
            EnumWindows((window, _) => _topLevelWindows.Add(window) || true, IntPtr.Zero);
            foreach (var (min, max) in HookedRanges)
            {
                // Out of context, every process and thread, this process included: the shell's own windows
                // are windows of the desktop too.
                var hook = SetWinEventHook(min, max, HINSTANCE.NULL, _onWinEvent, 0, 0, WINEVENT.WINEVENT_OUTOFCONTEXT);
                if (hook.IsInvalid)
                    throw new Win32Exception(Marshal.GetLastPInvokeError(), $"Hooking the WinEvents {min}..{max} failed.");
                _hooks.Add(hook);
            }
        });
    }

    /// <summary>Removes the hooks and ends the thread; reports stop. Later calls do nothing.</summary>
    public void Shutdown()
    {
        if (Interlocked.Exchange(ref _shutDown, 1) != 0) return;
        _hookThread.Run(() =>
        {
            foreach (var hook in _hooks) hook.Dispose();
            _hooks.Clear();
        });
        _hookThread.Dispose();
    }

    public void Dispose() => Shutdown();

    private void OnWinEvent(HWINEVENTHOOK hook, EventConstant winEvent, HWND window, ObjectIdentifier objectId, int childId, uint eventThread, uint eventTime)
    {
        if (window.IsNull || objectId != ObjectIdentifier.OBJID_WINDOW || childId != ChildIdSelf) return;
        try
        {
            if (ReportOf(winEvent, window) is { } report) _eventBus.Publish(report);
        }
        catch (Exception exception)
        {
            // An exception escaping into Windows' call would end the process; one subscriber's failure
            // must not stop the reports either.
            Log.Error(exception, $"Reporting {winEvent} for window 0x{window.DangerousGetHandle():X} failed.");
        }
    }

    private IWinEventReport? ReportOf(EventConstant winEvent, HWND window)
    {
        if (winEvent == EventConstant.EVENT_OBJECT_DESTROY)
            return _topLevelWindows.Remove(window) ? new WinEventReport.Destroyed(window) : null;
        // A window that is gone already, or not top-level, has nothing to report.
        if (!IsTopLevel(window)) return null;
        // Also a window that became top-level after it was created (by a change of parent).
        _topLevelWindows.Add(window);
        return winEvent switch
        {
            EventConstant.EVENT_OBJECT_CREATE => BoundsOf(window) is { } bounds ? new WinEventReport.Created(window, bounds) : null,
            EventConstant.EVENT_OBJECT_LOCATIONCHANGE => BoundsOf(window) is { } bounds ? new WinEventReport.LocationChanged(window, bounds) : null,
            EventConstant.EVENT_OBJECT_CLOAKED => new WinEventReport.Cloaked(window),
            EventConstant.EVENT_OBJECT_UNCLOAKED => new WinEventReport.Uncloaked(window),
            EventConstant.EVENT_SYSTEM_MINIMIZESTART => new WinEventReport.MinimizeStarted(window),
            EventConstant.EVENT_SYSTEM_MINIMIZEEND => new WinEventReport.MinimizeEnded(window),
            EventConstant.EVENT_SYSTEM_FOREGROUND => new WinEventReport.BecameForegroundWindow(window),
            _ => null,
        };
    }

    private static bool IsTopLevel(HWND window) => GetAncestor(window, GetAncestorFlag.GA_PARENT) == GetDesktopWindow();

    private static ScreenRect? BoundsOf(HWND window) => GetWindowRect(window, out var rect) ? ScreenRect.From(rect) : null;
}
