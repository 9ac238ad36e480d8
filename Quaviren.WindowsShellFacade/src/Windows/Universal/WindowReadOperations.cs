/*
 * Read-only extension properties over IWindow that expose the window handle's identity, style,
 * geometry, title, class and state, plus process comparisons built on the handle's process id.
 */
using System;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Quaviren.WindowsSubstrate.Abstractions.WindowSystem;
using Quaviren.WindowsShellFacade.WindowHandles;
using Vanara.PInvoke;

namespace Quaviren.WindowsShellFacade.Windows.Universal;

public static class WindowReadOperations
{
    extension(IWindow @this)
    {
        public HWND Hwnd => @this.Handle.Hwnd;
        public IntPtr IntPointer => @this.Handle.IntPointer;

        public bool IsVisible => @this.Handle.IsVisible;

        public bool IsMinimized => @this.Handle.IsMinimized;

        // A window counts as owned whenever its handle reports any owner, without looking at that
        // owner.
        public bool IsOwned => @this.Handle.Owner is not null;

        public bool IsToolWindow => @this.Handle.IsToolWindow;

        public WindowStyles Styles => @this.Handle.Styles;

        public string? Title => @this.Handle.Title;

        public ScreenRect Bounds => @this.Handle.Bounds;

        public ScreenRect FrameBounds => @this.Handle.FrameBounds;

        public bool IsMaximized => @this.Handle.IsMaximized;

        public bool IsArranged => @this.Handle.IsArranged;

        public string? ClassName => @this.Handle.ClassName;

        public WindowKind Kind => @this.Handle.Kind;
        public bool IsCloaked => @this.Handle.IsCloaked;
        public bool IsInThisProcess
        {
            get
            {
                // The unsigned process id is cast to int to compare with Environment.ProcessId,
                // which is an int.
                return (int)@this.ProcessId == Environment.ProcessId;
            }
        }
        public bool IsInSameProcessAs(IWindow other) =>
            @this.ProcessId == other.ProcessId;

        // Private, so callers compare processes only through IsInThisProcess and
        // IsInSameProcessAs.
        uint ProcessId => @this.Handle.ProcessId;
    }
}
