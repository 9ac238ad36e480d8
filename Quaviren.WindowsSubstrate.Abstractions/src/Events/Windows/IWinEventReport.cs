/*
 * Defines the window events a sensor reports and a consumer dispatches on. Each interface couples
 * one fact with the PropertyUpdated marker for the property it changes, and each concrete class
 * implements one interface around the window handle it concerns. Boolean facts carry no data: the
 * class fixes the value, so a Cloaked report always reads true and an Uncloaked one false. Only
 * creation and movement carry bounds.
 */
using Compze.Abstractions.Tessaging.Public;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Vanara.PInvoke;

namespace Quaviren.WindowsSubstrate.Abstractions.Events.Windows;

// Primitive vocabulary for window facts — only what a consumer dispatches on.
// Defined here so any window transcription sensor speaks the same language.
public partial interface IWinEventReport : IWindowEventBase, ITevent
{
    public interface Created : IWinEventReport, PropertyUpdated.Bounds;
    public interface Destroyed : IWinEventReport;
    public interface Cloaked : IWinEventReport, PropertyUpdated.IsCloaked;
    public interface Uncloaked : IWinEventReport, PropertyUpdated.IsCloaked;
    /// <summary>
    /// Start and end are separate types under the same PropertyUpdated.IsMinimized marker, so
    /// dispatching on the type alone tells which way the state moved.
    /// </summary>
    public interface MinimizeStarted : IWinEventReport, PropertyUpdated.IsMinimized;
    public interface MinimizeEnded : IWinEventReport, PropertyUpdated.IsMinimized;
    public interface BecameForegroundWindow : IWinEventReport, PropertyUpdated.IsForegroundWindow;
    public interface LocationChanged : IWinEventReport, PropertyUpdated.Bounds;
}

// Grow by adding interfaces alongside implementations without touching consumers
// (e.g. MessageBox, Enrollment, Notification). Today: window create/destroy, plus
// location/cloak/minimize/foreground transitions.
public abstract class WinEventReport(HWND window) : IWinEventReport
{
    public HWND Hwnd { get; } = window;

    /// <summary>
    /// Left unsealed so Created can inherit its Bounds. A consumer matching this class therefore
    /// also receives Created reports. One matching the IWinEventReport.LocationChanged interface
    /// does not, since IWinEventReport.Created does not extend it.
    /// </summary>
    public class LocationChanged(HWND window, ScreenRect bounds) : WinEventReport(window), IWinEventReport.LocationChanged
    {
        public ScreenRect Bounds { get; } = bounds;
    }

    public sealed class Created(HWND window, ScreenRect bounds) : LocationChanged(window, bounds), IWinEventReport.Created;

    public sealed class Destroyed(HWND window) : WinEventReport(window), IWinEventReport.Destroyed;

    public sealed class Cloaked(HWND window) : WinEventReport(window), IWinEventReport.Cloaked
    {
        public bool IsCloaked => true;
    }

    public sealed class Uncloaked(HWND window) : WinEventReport(window), IWinEventReport.Uncloaked
    {
        public bool IsCloaked => false;
    }

    public sealed class MinimizeStarted(HWND window) : WinEventReport(window), IWinEventReport.MinimizeStarted
    {
        public bool IsMinimized => true;
    }

    public sealed class MinimizeEnded(HWND window) : WinEventReport(window), IWinEventReport.MinimizeEnded
    {
        public bool IsMinimized => false;
    }

    public sealed class BecameForegroundWindow(HWND window) : WinEventReport(window), IWinEventReport.BecameForegroundWindow
    {
        public bool IsForegroundWindow => true;
    }
}
