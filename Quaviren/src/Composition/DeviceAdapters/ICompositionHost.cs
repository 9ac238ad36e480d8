namespace Quaviren.Composition.DeviceAdapters;

/// <summary>
/// A window a composition visual tree can be bound into: the binder creates its composition target
/// on the window's native handle.
/// </summary>
internal interface ICompositionHost
{
    /// <summary>The native window handle the composition target is created on.</summary>
    nint IntPointer { get; }
}
