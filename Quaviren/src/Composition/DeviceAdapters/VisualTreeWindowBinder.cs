namespace Quaviren.Composition.DeviceAdapters;

using Quaviren.Core.Windows.Owned;
using Quaviren.Foundation.Infrastructure;
using Vortice.DirectComposition;
using VorticeEX.DirectCompositionEX;
using System;
using Quaviren.WindowsShellFacade.Windows.Universal;

/// Attaches a visual tree to a window, handing back the binding that owns the attachment.
///
/// Resolved through an ambient instance, installable for the process or for the current test context.
internal interface IVisualTreeWindowBinder
{
    /// <summary>
    /// The caller owns the binding; disposing it detaches the tree.
    /// </summary>
    IVisualTreeWindowBinding BindVisualTreeInto(
        ICompositionHost window,
        IDCompositionVisual visualTree
    );

    /// <summary>
    /// Tests can install their own binder for their context without touching the process one.
    /// </summary>
    public static readonly AmbientInstance<IVisualTreeWindowBinder> Ambient = new("IVisualTreeWindowBinder");
    public static IVisualTreeWindowBinder Current => Ambient.Current;
    public static IDisposable InstallForProcess(IVisualTreeWindowBinder binder) => Ambient.InstallForProcess(binder);
    public static IDisposable InstallForCurrentTestContext(IVisualTreeWindowBinder binder) => Ambient.InstallForCurrentTestContext(binder);
}

/// Attaches a visual tree to a window by creating a target in the process's own composition device.
internal class VisualTreeWindowBinder : IVisualTreeWindowBinder
{
    private readonly CompositionDevice _compositionDevice;

    public VisualTreeWindowBinder(CompositionDevice compositionDevice)
    {
        _compositionDevice = compositionDevice;
    }

    public IVisualTreeWindowBinding BindVisualTreeInto(ICompositionHost window, IDCompositionVisual visualTree)
    {
        // A topmost target on the window's handle, rooted at the visual tree.
        var target = _compositionDevice.CreateTarget(window.IntPointer, topmost: true);
        target.SetRoot(visualTree);

        return new CompositionTargetBinding(target);
    }

    private sealed class CompositionTargetBinding : IVisualTreeWindowBinding
    {
        private readonly IDCompositionTarget _target;
        internal CompositionTargetBinding(IDCompositionTarget target) => _target = target;
        /// <summary>
        /// Disposing the target is the whole binding; the visual tree is left to its owner.
        /// </summary>
        public void Dispose() => _target.Dispose();
    }
}
