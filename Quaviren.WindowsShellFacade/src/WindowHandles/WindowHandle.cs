using System.Runtime.InteropServices;
using Compze.Abstractions.Tessaging.Public;
using Compze.Contracts;
using Quaviren.WindowsShellFacade.Events;
using Quaviren.Events;
using Compze.Internals.Logging;
using Compze.Internals.SystemCE.LinqCE;
using Quaviren.Foundation;
using Quaviren.Foundation.Infrastructure;
using User32EX = Quaviren.Foundation.VanaraEX.PInvokeEX.User32EX;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Quaviren.WindowsSubstrate.Abstractions.WindowSystem;

using Vanara.PInvoke;

using static Vanara.PInvoke.User32;

using SWP = Vanara.PInvoke.User32.SetWindowPosFlags;
using WindowStyles = Quaviren.WindowsSubstrate.Abstractions.WindowSystem.WindowStyles;

namespace Quaviren.WindowsShellFacade.WindowHandles;

[AntiCorruptionLayer]
public class WindowHandle : IEquatable<WindowHandle>
{
    static readonly ILevelLogger DebugLog = CompzeLogger.For(typeof(WindowHandle)).Debug();

    public readonly HWND Hwnd;

    static ILogger Log => CompzeLogger.For<WindowHandle>();
    static IWindowSystem WindowSystem => IWindowSystem.Current;

    public nint IntPointer => (nint)Hwnd;

    const uint CancelModeTimeoutMs = 200;

    protected WindowHandle(HWND hwnd) => Hwnd = hwnd;

    /// <summary>
    /// Compares the boxed handle values, so a null `other` yields false, and two wrappers for the
    /// same HWND are equal even when they are different instances.
    /// </summary>
    public bool Equals(WindowHandle? other) => Hwnd.Equals((object?)other?.Hwnd);

    public override bool Equals(object? obj) => Equals(obj as WindowHandle);

    /// <summary>
    /// Hashes the handle value, like Equals, so wrappers for one HWND find each other as dictionary and set keys.
    /// </summary>
    public override int GetHashCode() => Hwnd.GetHashCode();

    /// <summary>
    /// object.Equals treats two nulls as equal and a single null as unequal before calling the
    /// virtual Equals.
    /// </summary>
    public static bool operator ==(WindowHandle? left, WindowHandle? right) => object.Equals(left, right);
    public static bool operator !=(WindowHandle? left, WindowHandle? right) => !object.Equals(left, right);

    public static implicit operator HWND(WindowHandle instance) => instance.Hwnd;

    /// <summary>
    /// Throws on HWND.NULL, so callers that can get a null handle from a query must map it to null
    /// before converting, as Owner does.
    /// </summary>
    public static implicit operator WindowHandle(HWND handle)
    {
        if (handle == HWND.NULL)
            throw new Exception("Cannot create a WindowHandle to HWND.NULL");

        return new WindowHandle(handle);
    }

    #region Window Styles

    public void MakeToolWindow()
    {
        // WS_EX_APPWINDOW is cleared as well, since it would put a taskbar button back even with
        // WS_EX_TOOLWINDOW set.
        SetExtendedStyle((Styles.Extended | WindowStylesEx.WS_EX_TOOLWINDOW) &
                        ~WindowStylesEx.WS_EX_APPWINDOW);
    }

    public void MakeClickThroughHud()
    {
        // Only adds flags to the current extended style and never removes any.
        SetExtendedStyle(Styles.Extended |
            WindowStylesEx.WS_EX_TRANSPARENT |
            WindowStylesEx.WS_EX_NOACTIVATE |
            WindowStylesEx.WS_EX_TOOLWINDOW);
    }
    public void DeclareNotAFullScreenApp()
    {
        // Fails the assertion when SetProp reports failure.
        TAssertions.True(PipeAssert._assert(SetProperty("NonRudeHWND", 1)));
    }

    void SetExtendedStyle(WindowStylesEx value) =>
            WindowSystem.SetWindowExStyle(Hwnd, value);

    bool SetProperty(string name, nint value) => WindowSystem.SetProp(Hwnd, name, value);

    #endregion

    public void Close() => WindowSystem.PostCloseMessage(Hwnd);

    /// <summary>Whether the Desktop Window Manager has cloaked the window, e.g. because it is on another virtual desktop.</summary>
    public bool IsCloaked => WindowSystem.IsCloaked(Hwnd);

    public ScreenRect FrameBounds => ScreenRect.From(WindowSystem.GetExtendedFrameBounds(Hwnd));

    public void Cloak() => WindowSystem.SetCloak(Hwnd, true);
    public void Uncloak() => WindowSystem.SetCloak(Hwnd, false);    
    /// <summary>
    /// Requests (or releases) the bit that makes the DWM give up on window transitions for this window,
    /// even while the "Window animations" setting is enabled. Worth asking for before snapping a window
    /// to a new size so there's no fade/scale race between the old and new contents.
    /// </summary>
    public void SetTransitionsForceDisabled(bool forceDisabled) => WindowSystem.SetTransitionsForceDisabled(Hwnd, forceDisabled);

    /// <summary>
    /// Excludes the window from the live preview.
    /// </summary>
    public void ExcludeFromLivePreview() => WindowSystem.ExcludeFromLivePreview(Hwnd);

    public void CaptureMouse() => WindowSystem.SetCapture(Hwnd);
    public static void ReleaseMouse() => WindowSystem.ReleaseCapture();

    #region Bring To Foreground

    public void StartBringToForeground() =>
        DebugLog.MethodExecutionTime(() =>
        {
            StartBringToForegroundLikeAltTab();
            // Runs after the switch request. If the foreground thread is still in a menu mode,
            // cancel mode is sent to this window.
            DisarmMenuMode();
        });

    void DisarmMenuMode() =>
        DebugLog.MethodExecutionTime(() =>
        {
            if (ForegroundThreadGuiState.InMenuMode)
            {
                Log.Info("Disarmed Menu Mode");
                // The send is bounded by CancelModeTimeoutMs, so a hung window delays the caller
                // by at most 200 ms.
                CancelInternalModalState();
            }
        });

    public void StartBringToForegroundLikeAltTab()
    {
        WindowSystem.SwitchToThisWindow(Hwnd);
    }
    public bool IsForeground => WindowSystem.GetForegroundWindow() == Hwnd;
    /// <summary>
    /// Also requires this window to be the foreground thread's active window, not only the
    /// foreground window.
    /// </summary>
    public bool IsFullyActivated => IsForeground &&
        ActiveWindowOfForegroundThread?.Hwnd == Hwnd;
    public static WindowHandle? ActiveWindowOfForegroundThread =>
        ForegroundThreadGuiState.ActiveWindow;

    public static ForegroundThreadGuiState ForegroundThreadGuiState
    {
        get
        {
            // When the query returns nothing, the default struct gives null windows and both mode
            // flags false.
            GUITHREADINFO guiThreadInfo = WindowSystem.GetForegroundThreadGuiInfo() ?? default;
            return new(
                guiThreadInfo.hwndActive == HWND.NULL ? null :
                guiThreadInfo.hwndActive,
                guiThreadInfo.hwndFocus == HWND.NULL ? null :
                guiThreadInfo.hwndFocus,
                (guiThreadInfo.flags &
                (GUITHREADINFOFlags.GUI_INMENUMODE |
                    GUITHREADINFOFlags.GUI_POPUPMENUMODE |
                    GUITHREADINFOFlags.GUI_SYSTEMMENUMODE)) != 0,
                (guiThreadInfo.flags &
                (GUITHREADINFOFlags.GUI_INMOVESIZE)) != 0
            );
        }
    }
    public void CancelInternalModalState() =>
        WindowSystem.SendCancelModeWithTimeout(Hwnd, CancelModeTimeoutMs);
    public void ClaimKeyboardFocus() => WindowSystem.SetFocus(Hwnd);
    #endregion
    #region Placement

    /// <summary>
    /// NOSIZE makes the zero width and height ignored, and NOZORDER makes HWND.NULL ignored. Right
    /// and Down are the x and y.
    /// </summary>
    public void MoveTo(ScreenPoint topLeft) => SetPos(
            HWND.NULL, (int)topLeft.Right, (int)topLeft.Down,
            0, 0, SWP.SWP_NOSIZE | SWP.SWP_NOZORDER | SWP.SWP_NOACTIVATE);

    /// <summary>
    /// Moves the window to <paramref name="topLeft"/> and places it at the very top of the always-on-top
    /// band in a single call.
    /// </summary>
    public void PinTopmostAt(ScreenPoint topLeft) => SetPos(
            HWND.HWND_TOPMOST, (int)topLeft.Right, (int)topLeft.Down,
            0, 0, SWP.SWP_NOACTIVATE | SWP.SWP_NOSIZE);

    /// <summary>
    /// Moves and resizes the window without activating it or changing its z-order.
    /// </summary>
    public void SetBounds(ScreenRect bounds) => SetPos(
            HWND.NULL, (int)bounds.Left, (int)bounds.Top, (int)bounds.Width, (int)bounds.Height,
            SWP.SWP_NOZORDER |
            SWP.SWP_NOACTIVATE);

    void SetPos(HWND insertAfter, int x, int y, int cx, int cy, SWP flags) =>
            WindowSystem.SetWindowPos(Hwnd, insertAfter, x, y, cx, cy, flags);
    
    public static IReadOnlyList<WindowHandle> AllTopLevel()
    {
        List<WindowHandle> retVal = [];
        // Each enumerated handle goes through the implicit conversion, which throws on HWND.NULL.
        retVal.AddRange(WindowSystem.EnumerateTopLevelWindows().Select(hwnd => (WindowHandle)hwnd));
        return [.. retVal];
    }

    public static class SpecialHandles
    {
        /// <summary>
        /// HWND_BOTTOM is not HWND.NULL, so the conversion accepts it. Comparisons with it use the
        /// handle value.
        /// </summary>
        public static readonly WindowHandle BottomSentinel = HWND.HWND_BOTTOM;
    }
    public bool IsBottomWindowSentinel => this == SpecialHandles.BottomSentinel;
    public bool IsVisible => WindowSystem.IsWindowVisible(Hwnd);
    
    /// <summary>
    /// A window is top-level here only when its parent ancestor is the desktop window itself.
    /// </summary>
    public bool IsTopLevel => WindowSystem.GetAncestor(Hwnd, GetAncestorFlag.GA_PARENT) == WindowSystem.GetDesktopWindow();
    public bool IsMinimized => WindowSystem.IsIconic(Hwnd);
    public bool IsMaximized => WindowSystem.IsZoomed(Hwnd);
    public bool IsArranged => WindowSystem.IsWindowArranged(Hwnd);
    
    public WindowStyles Styles => new(WindowSystem.GetWindowStyle(Hwnd), WindowSystem.GetWindowExStyle(Hwnd));

    /// <summary>Whether this window carries <see cref="WindowStylesEx.WS_EX_TOOLWINDOW"/>, which keeps it out of the taskbar button list and out of Alt-Tab.</summary>
    public bool IsToolWindow => Styles.Extended.HasFlag(WindowStylesEx.WS_EX_TOOLWINDOW);

    public string Title => WindowSystem.GetWindowText(Hwnd);

    public ScreenRect Bounds
    {
        get
        {
            TAssertions.True(PipeAssert._assert(GetRect(out var rect)));
            return ScreenRect.From(rect);
        }
    }
    bool GetRect(out RECT rect) => WindowSystem.GetWindowRect(Hwnd, out rect);

    public bool TryBounds(out ScreenRect bounds)
    {
        if (GetRect(out var rect))
        {
            bounds = ScreenRect.From(rect);
            return true;
        }
        else
        {
            bounds = default;
            return false;
        }
    }

    public string ClassName => WindowSystem.GetClassName(Hwnd);

    /// <summary>
    /// Exact, case-sensitive class-name match. Any other class falls through to
    /// UnknownPotentiallyApplication.
    /// </summary>
    public WindowKind Kind =>
        ClassName switch
        {
            "Shell_TrayWnd" or
            "Shell_SecondaryTrayWnd" => WindowKind.Taskbar,
            "Progman" or
            "WorkerW" or
            "Windows.UI.Core.CoreWindow" => WindowKind.ShellChrome,
            _ => WindowKind.UnknownPotentiallyApplication
        };
    /// <summary>
    /// The window that owns this window, or <see langword="null"/> when it has no owner.
    /// </summary>
    public WindowHandle? Owner
    {
        get
        {
            HWND hwnd = WindowSystem.GetOwner(Hwnd);
            return hwnd == HWND.NULL ? null : hwnd;
        }
    }

    /// <summary>
    /// The top of the ownership chain this window belongs to — walks <see cref="Owner"/> until there is none.
    /// </summary>
    public WindowHandle RootOwner()
    {
        // Returns this when there is no owner. Ends only when the ownership chain reaches a window
        // with no owner.
        WindowHandle window = this;
        while (window.Owner is { } owner)
            window = owner;

        return window;
    }


    /// <summary>Returns the id of a window's owning process</summary>
    public uint ProcessId => WindowSystem.GetWindowProcessId(Hwnd);

    public void Maximize() => Show(ShowWindowCommand.SW_MAXIMIZE);
    public void Minimize() => Show(ShowWindowCommand.SW_MINIMIZE);
    public void RestoreToNormal() => Show(ShowWindowCommand.SW_RESTORE);
    public void ShowWithoutActivating() => Show(ShowWindowCommand.SW_SHOWNOACTIVATE);

    /// <summary>
    /// Moves the window onto <paramref name="destination"/> and maximizes it there without animating the transition.
    /// </summary>
    public void MoveMaximizedTo(Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace.Monitor destination)
    {
        SetTransitionsForceDisabled(true);
        // Setting the normal rect first puts the window on the destination monitor, so the
        // SW_MAXIMIZE that follows maximizes it there. SW_SHOWNOACTIVATE avoids stealing
        // activation in between.
        WINDOWPLACEMENT placement = Placement;
        placement.showCmd = ShowWindowCommand.SW_SHOWNOACTIVATE;
        placement.rcNormalPosition = ToWorkspace(destination.Bounds);
        SetPlacement(ref placement);
        Show(ShowWindowCommand.SW_MAXIMIZE);
        SetTransitionsForceDisabled(false);
    }

    /// <summary>
    /// Shows the window in its normal state and moves/resizes it
    /// to <paramref name="bounds"/> without animating the transition.
    /// </summary>
    public void SetNormalBounds(ScreenRect bounds)
    {
        SetTransitionsForceDisabled(true);
        WINDOWPLACEMENT placement = Placement;
        // SW_SHOWNORMAL also restores a minimized or maximized window before the new normal rect
        // applies.
        placement.showCmd = ShowWindowCommand.SW_SHOWNORMAL;
        placement.rcNormalPosition = ToWorkspace(bounds);
        SetPlacement(ref placement);
        SetTransitionsForceDisabled(false);
    }

    /// <summary>The size the window will un-maximize back to (its "restored" bounds), in screen pixels.</summary>
    public ScreenRect RestoreBounds => FromWorkspace(Placement.rcNormalPosition);

    void Show(ShowWindowCommand command) => WindowSystem.ShowWindow(Hwnd, command);

    WINDOWPLACEMENT Placement => WindowSystem.GetWindowPlacement(Hwnd);

    void SetPlacement(ref WINDOWPLACEMENT placement) => WindowSystem.SetWindowPlacement(Hwnd, ref placement);

    /// <summary>
    /// Converts a rect in screen coordinates into the window's workspace: the primary monitor's work area is the origin.
    /// </summary>
    static RECT ToWorkspace(ScreenRect screen)
    {
        // rcNormalPosition uses coordinates relative to the primary work area. With that area
        // starting at (0,40), a screen rect at (100,140) becomes (100,100).
        RECT primaryArea = WindowSystem.GetPrimaryWorkArea();
        return new RECT(
            left: (int)screen.Left - primaryArea.left,
            top: (int)screen.Top - primaryArea.top,
            right: (int)screen.Right - primaryArea.left,
            bottom: (int)screen.Bottom - primaryArea.top);
    }

    /// <summary>Inverse of <see cref="ToWorkspace"/></summary>
    static ScreenRect FromWorkspace(RECT workspace)
    {
        // Width and height pass through unchanged. Only the origin is shifted back by the primary
        // work area.
        RECT primaryArea = WindowSystem.GetPrimaryWorkArea();
        return new ScreenRect(
            new ScreenPoint(workspace.left + primaryArea.left, workspace.top + primaryArea.top),
            new ScreenSize(workspace.Width, workspace.Height));
    }

    #endregion
    #region Z-order
    /// <summary>
    /// Drops the window to the very bottom of the z-order.
    /// </summary>
    public void SendToBack()
    {
        InsertAfterInZOrder(HWND.HWND_BOTTOM);

        EventBus.Current.Publish(new WindowHandleEvent
            .ReStacked(this));
    }
    /// <summary>
    /// Raises the window to the top of the normal (non-topmost) band without activating it.
    /// </summary>
    public void BringToFront()
    {
        RaiseToFrontOfNormalBand();

        EventBus.Current.Publish(new WindowHandleEvent
            .ReStacked(this));
    }

    /// <summary>
    /// Places the window at the top of the always-on-top band.
    /// </summary>
    public void PinTopmost() => InsertAfterInZOrder(HWND.HWND_TOPMOST);

    /// <summary>
    /// Raises <paramref name="windows"/> (which must be ordered most-recent first) to the top
    /// of the normal band while preserving their relative stacking order.
    /// </summary>
    public static void BringToFrontInOrder(IReadOnlyList<WindowHandle> windows)
    {
        // Without this early return, the indexing of windows[0] below would throw.
        if (windows.Count == 0)
            return;
        // Walk backwards, so the first window ends up raised last.
        windows.Reverse().ForEach(it => it.RaiseToFrontOfNormalBand());

        // Now restack so the first one is at the very top.
        windows[0].RaiseToFrontOfNormalBand();
        // Chains each window directly beneath the previous one. For A,B,C this gives A on top,
        // then B after A, then C after B.
        WindowHandle anchor = windows[0];
        for (int i = 1; i < windows.Count; i++)
        {
            windows[i].InsertAfterInZOrder(anchor);
            anchor = windows[i];
        }

        // Checked after the whole chain is placed. Each raise above has already checked once, with
        // the context "BringToFront".
        foreach (WindowHandle window in windows)
            window.VerifyLeftTheAlwaysOnTopBand($"{nameof(BringToFrontInOrder)} ({windows.Count} windows)");

        // Only one event is published for the whole group, carrying the topmost window.
        EventBus.Current.Publish(new WindowHandleEvent
            .ReStacked(windows[0]));
    }

    #endregion
    #region Virtual desktop band
    /// <summary>
    /// Whether this window sits in the window band that follows the user to every virtual desktop.
    /// </summary>
    public bool FollowsEveryDesktopByBand() => Band == WindowBand.SystemTools;

    /// <summary>
    /// Null when the band query fails, which makes FollowsEveryDesktopByBand false.
    /// </summary>
    WindowBand? Band => WindowSystem.TryGetWindowBand(Hwnd, out uint rawBand) ? (WindowBand)rawBand : null;
    #endregion
    #region Topmost-band hygiene

    /// <summary>
    /// Logs <c>TOPMOST LEAK</c> when <see cref="RaiseToFrontOfNormalBand"/>'s HWND_TOPMOST bounce left the window always-on-top, then
    /// tries to clear it.
    /// </summary>
    void VerifyLeftTheAlwaysOnTopBand(string context)
    {
        // Nothing is logged in the normal case, where the bounce left WS_EX_TOPMOST cleared.
        if (!IsInTheAlwaysOnTopBand)
            return;

        string ownerDescription = Owner is { } owner
            ? $"'{owner.Title}' class={owner.ClassName}"
            : "none";
        Log.Warning($"TOPMOST LEAK [{context}]: '{Title}' class={ClassName} hwnd=0x{IntPointer.ToInt64():X} owner=({ownerDescription}) was left always-on-top after the band bounce; re-issuing un-topmost.");
        // Retries only once. The second warning reports the outcome, and no further attempt
        // follows.
        InsertAfterInZOrder(HWND.HWND_NOTOPMOST);
        Log.Warning($"TOPMOST LEAK [{context}]: retry {(IsInTheAlwaysOnTopBand ? "did NOT clear it — still always-on-top" : "cleared it")}.");
    }

    /// <summary>
    /// Judged from the WS_EX_TOPMOST extended style, read fresh on each access.
    /// </summary>
    bool IsInTheAlwaysOnTopBand => Styles.Extended.HasFlag(WindowStylesEx.WS_EX_TOPMOST);

    /// <summary>
    /// Places the window directly after <paramref name="preceding"/> in the z-order,
    /// without changing its size, position, or activation.
    /// </summary>
    void InsertAfterInZOrder(HWND preceding) => SetPos(
        preceding, 0, 0, 0, 0, User32EX.SetWindowPosFlagsEX.RestackOnly);

    void RaiseToFrontOfNormalBand()
    {
        // Going to HWND_TOPMOST first and then HWND_NOTOPMOST leaves the window above all
        // non-topmost windows, which is the top of the normal band.
        PinTopmost();
        // Bounce through the topmost band so the window lands at the top of the normal band.
        InsertAfterInZOrder(HWND.HWND_NOTOPMOST);

        // The context label is always "BringToFront", even when called from BringToFrontInOrder.
        VerifyLeftTheAlwaysOnTopBand($"{nameof(BringToFront)}");
    }
    #endregion
}
