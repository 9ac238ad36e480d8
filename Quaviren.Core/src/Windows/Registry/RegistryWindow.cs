using Quaviren.WindowsShellFacade.Windows.Universal;
using Quaviren.WindowsShellFacade.WindowHandles;

namespace Quaviren.Core.Windows.Registry;

/// <summary>
///     A registered window: the <see cref="Handle" /> it wraps, the <see cref="IWindow" /> contract implemented on that
///     handle — constructed only over a handle, via the registry's <c>Of</c> factory — plus the registry-tracked z-order
///     each window carries.
/// </summary>
public class RegistryWindow : IRegistryWindow, IWindow, IMutableRegistryWindow
{
    private readonly WindowRegistry _registry;
    public WindowHandle Handle { get; }
    public int ZIndex { get; private set; }

    internal RegistryWindow(WindowHandle handle, WindowRegistry registry)
    {
        Handle = handle;
        _registry = registry;
    }
    /// <summary>
    /// Only the registry, through the mutable interface, writes the z-order, so callers holding
    /// IRegistryWindow cannot reorder windows.
    /// </summary>
    void IMutableRegistryWindow.SetZIndex(int index)
    {
        ZIndex = index;
    }
    /// <summary>
    /// Equality and hash code go by handle only, so two wrappers over one handle match even when
    /// their ZIndex differs.
    /// </summary>
    public override bool Equals(object? obj) => obj is RegistryWindow other && other.Handle == Handle;
    public override int GetHashCode() => Handle.GetHashCode();
    /// <summary>
    /// Resolved through the registry each time it is read, so the root owner comes back as the
    /// registry's wrapper for that handle.
    /// </summary>
    public RegistryWindow RootOwner => _registry.Of(Handle.RootOwner());
}
