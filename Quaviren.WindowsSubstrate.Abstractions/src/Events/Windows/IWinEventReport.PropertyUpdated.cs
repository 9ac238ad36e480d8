/*
 * Window property-change reports nested under IWinEventReport, so each one also carries the HWND
 * from IWindowEventBase. Each carries one updated value: screen bounds, cloaked state, foreground
 * state or minimized state.
 */
using Compze.Abstractions.Tessaging.Public;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;

namespace Quaviren.WindowsSubstrate.Abstractions.Events.Windows;

public partial interface IWinEventReport : IWindowEventBase
{
    public interface PropertyUpdated : IWinEventReport
    {
        public interface Bounds : PropertyUpdated
        {
            ScreenRect Bounds {get;}
        }

        public interface IsCloaked : PropertyUpdated
        {
            bool IsCloaked { get; }
        }

        public interface IsForegroundWindow : PropertyUpdated
        {
            bool IsForegroundWindow { get; }
        }

        public interface IsMinimized : PropertyUpdated
        {
            bool IsMinimized { get; }
        }
    }
}
