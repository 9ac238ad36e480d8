// Stand-in for the shell's window snapping (Snap, Win+arrow keys): Explorer arranges the foreground window
// on its monitor, and user32 reports a window so placed as arranged until it is placed otherwise.
using Vanara.PInvoke;

namespace Vanara.Windows.Host;

public sealed partial class DesktopHost
{
    private const int VkLeft = 0x25, VkUp = 0x26, VkRight = 0x27, VkDown = 0x28, VkShift = 0x10, VkAlt = 0x12;

    /// <summary>The part of its monitor's work area an arranged window covers, read from which edges it meets.</summary>
    private enum Column { Left, Right, Whole, Middle }

    private enum Row { Top, Bottom, Whole }

    /// <summary>
    /// What Explorer does with a Win+arrow press on the foreground window (one monitor's worth: pushing a window
    /// against its own side restores it). Left/Right snap a floating, maximized or middle window to that half,
    /// turn a top or bottom half into that quarter, move a quarter across its row, and restore a half from either
    /// side. Up maximizes a floating window (restores a minimized one), turns a half into its top quarter, a bottom
    /// quarter into its half, and a top quarter, top half or middle window into a maximized one (a bottom half
    /// restores). Down restores a maximized, top-half or middle window, turns a half into its bottom quarter and a
    /// top quarter into its half, and minimizes the rest. Win+Alt+Up/Down snap to the top/bottom half, Win+Alt+Left/Right
    /// step the window to the next third that way, and Win+Shift+Up stretches it to the work area's height.
    /// True when the shell took the key (the app never sees it).
    /// </summary>
    private bool ShellSnapLocked(int virtualKey)
    {
        if (!(_keys[0x5B] || _keys[0x5C]) || virtualKey is < VkLeft or > VkDown) return false;
        if (Foreground is not { } window || IsShell(window) || !IsSeen(window)) return true;
        // The window's own thread carries out the move the shell asks of it.
        using var _ = ActAs(window.ProcessId, window.ThreadId);
        var before = Snapshot(window);
        var work = MonitorNearest(window.IsMinimized ? window.NormalRect : window.Rect).Work;
        if (window.IsMinimized) { if (virtualKey == VkUp && !_keys[VkAlt] && !_keys[VkShift]) NormalizeLocked(window); }
        else if (_keys[VkAlt]) SnapToBandLocked(window, work, virtualKey);
        else if (_keys[VkShift]) { if (virtualKey == VkUp && !window.IsMaximized) ArrangeLocked(window, new RECT(window.Rect.left, work.top, window.Rect.right, work.bottom)); }
        else StepLocked(window, work, virtualKey);
        ReportChangesLocked(window, before);
        if (window.IsMinimized && Foreground == window) ActivateNextLocked(except: window);
        return true;
    }

    /// <summary>Win+arrow on a window that is not minimized.</summary>
    private void StepLocked(HostWindow window, RECT work, int virtualKey)
    {
        var (column, row) = window.Arranged ? PartOf(window.Rect, work) : (Column.Middle, Row.Whole);
        var floating = !window.Arranged && !window.IsMaximized;
        switch (virtualKey)
        {
            case VkLeft or VkRight:
                var side = virtualKey == VkLeft ? Column.Left : Column.Right;
                if (!window.Arranged || column == Column.Middle) ArrangeLocked(window, Part(work, side, Row.Whole));
                else if (column == Column.Whole || (column != side && row != Row.Whole)) ArrangeLocked(window, Part(work, side, row));
                else if (row == Row.Whole) NormalizeLocked(window);
                break;
            case VkUp:
                if (floating) MaximizeLocked(window);
                else if (column is Column.Left or Column.Right && row != Row.Top) ArrangeLocked(window, Part(work, column, row == Row.Whole ? Row.Top : Row.Whole));
                else if (column == Column.Whole && row == Row.Bottom) NormalizeLocked(window);
                else if (!window.IsMaximized) MaximizeLocked(window);
                break;
            case VkDown:
                if (window.IsMaximized || (column == Column.Whole && row == Row.Top) || (window.Arranged && column == Column.Middle)) NormalizeLocked(window);
                else if (column is Column.Left or Column.Right && row != Row.Bottom) ArrangeLocked(window, Part(work, column, row == Row.Whole ? Row.Bottom : Row.Whole));
                else MinimizeLocked(window);
                break;
        }
    }

    /// <summary>Win+Alt+arrow: Up/Down to the top/bottom half; Left/Right to the next third that way, if there is one.</summary>
    private void SnapToBandLocked(HostWindow window, RECT work, int virtualKey)
    {
        if (virtualKey is VkUp or VkDown)
        {
            ArrangeLocked(window, Part(work, Column.Whole, virtualKey == VkUp ? Row.Top : Row.Bottom));
            return;
        }
        // A window in a left or right column or a third steps from its own centre; any other from the middle.
        var (column, _) = window.Arranged ? PartOf(window.Rect, work) : (Column.Whole, Row.Whole);
        var isThird = Math.Abs(window.Rect.Width * 3 - work.Width) <= 6;
        var centre = column is Column.Left or Column.Right || (window.Arranged && isThird)
            ? (window.Rect.left + window.Rect.Width / 2.0 - work.left) / work.Width
            : 0.5;
        // Thirds are centred at 1/6, 1/2 and 5/6: the next one that way is the nearest whose centre lies past this one.
        var position = centre * 3 - 0.5;
        var third = virtualKey == VkLeft ? (int)Math.Ceiling(position - 0.01) - 1 : (int)Math.Floor(position + 0.01) + 1;
        if (third is < 0 or > 2) return;
        ArrangeLocked(window, new RECT(work.left + work.Width * third / 3, work.top, work.left + work.Width * (third + 1) / 3, work.bottom));
    }

    /// <summary>Places the window as the shell arranges it, remembering the rectangle it restores to.</summary>
    private static void ArrangeLocked(HostWindow window, RECT rect)
    {
        if (!window.IsMaximized && !window.Arranged) window.NormalRect = window.Rect;
        window.Style &= ~Ws.Maximize;
        window.Rect = rect;
        window.Arranged = true;
    }

    /// <summary>A half, quarter or the whole of the work area.</summary>
    private static RECT Part(RECT work, Column column, Row row)
    {
        int middleX = work.left + work.Width / 2, middleY = work.top + work.Height / 2;
        return new RECT(column == Column.Right ? middleX : work.left, row == Row.Bottom ? middleY : work.top,
            column == Column.Left ? middleX : work.right, row == Row.Top ? middleY : work.bottom);
    }

    private static (Column, Row) PartOf(RECT rect, RECT work)
    {
        bool left = rect.left == work.left, right = rect.right == work.right, top = rect.top == work.top, bottom = rect.bottom == work.bottom;
        var column = left && right ? Column.Whole : left ? Column.Left : right ? Column.Right : Column.Middle;
        return (column, top && bottom ? Row.Whole : top ? Row.Top : bottom ? Row.Bottom : Row.Whole);
    }

    /// <summary>IsWindowArranged: whether the shell snapped the window and nothing has placed it since.</summary>
    internal bool IsArranged(HWND handle)
    {
        lock (Sync) return FindOrFail(handle) is { Arranged: true };
    }
}
