/*
 * Lists every immersive-shell application view front-to-back as (thumbnail window, virtual-desktop
 * id) pairs through undocumented COM interfaces. A lazily bound view collection, obtained from the
 * immersive shell's service provider, is shared across calls. ReadAllByZOrder checks the thread's
 * apartment, fetches the z-ordered object array, and reads each element in parallel into its own
 * array slot. The private interfaces only describe vtable layouts for those COM calls.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Quaviren.UndocumentedDependencies.ImmersiveShell;

public static class ImmersiveShellApplicationViews
{
    /// <summary>
    /// Bound on the first ReadAllByZOrder call. Lazy's default thread-safe mode runs
    /// BindViewCollection once, and a bind that throws is cached, so later calls rethrow the same
    /// exception.
    /// </summary>
    private static readonly Lazy<IApplicationViewCollection> ViewCollection = new(BindViewCollection);

    private static readonly Guid ImmersiveShellClassId = new("C2F03A33-21F5-47FA-B4BB-156362A2F239");

    /// <summary>
    /// Reads the (thumbnail window, virtual-desktop id) pair of every view in the immersive shell's
    /// IApplicationView collection, ordered front-to-back.
    /// The view collection is bound once and shared across the parallel per-view reads,
    /// so the caller must be an MTA thread.
    /// </summary>
    public static IReadOnlyList<(Vanara.PInvoke.HWND Window, Guid VirtualDesktopId)> ReadAllByZOrder()
    {
        // Checked before ViewCollection.Value is touched, so an STA caller fails without binding
        // the collection.
        if (System.Threading.Thread.CurrentThread.GetApartmentState() != System.Threading.ApartmentState.MTA)
        {
            throw new InvalidOperationException(
                "The application-view sweep must run on an MTA thread: the view collection is bound once and shared across the process's MTA apartment for the parallel per-view reads, so an STA caller would break the COM apartment-sharing rule.");
        }

        ViewCollection.Value.GetViewsByZOrder(out IObjectArray array);
        array.GetCount(out uint count);
        // Zero views gives an empty array and Parallel.For runs no iterations, so an empty list
        // comes back. With three views, slot 0 holds the front-most view and slot 2 the back-most.
        var readings = new (Vanara.PInvoke.HWND, Guid)[(int)count];
        // Each index writes its own disjoint slot, so the parallel reads do not collide.
        Parallel.For(0, (int)count, index =>
        {
            // Kept per iteration because GetAt takes the interface id by ref.
            Guid iid = typeof(IApplicationView).GUID;
            array.GetAt((uint)index, ref iid, out object element);
            IApplicationView view = (IApplicationView)element;
            view.GetThumbnailWindow(out nint thumbnailWindow);
            view.GetVirtualDesktopId(out Guid desktopId);
            readings[index] = (new Vanara.PInvoke.HWND(thumbnailWindow), desktopId);
        });
        return readings;
    }

    /// <summary>
    /// Creates the shell object from its class id, casts it to the service-provider interface, and
    /// asks for the service whose id equals the view collection's interface id. A missing
    /// registration or a null instance throws InvalidOperationException.
    /// </summary>
    private static IApplicationViewCollection BindViewCollection()
    {
        Type shellType = Type.GetTypeFromCLSID(ImmersiveShellClassId) ?? throw new InvalidOperationException("CLSID_ImmersiveShell is not registered.");
        var provider = (IServiceProvider10)(Activator.CreateInstance(shellType) ?? throw new InvalidOperationException("Could not create the immersive shell service provider."));
        Guid iid = typeof(IApplicationViewCollection).GUID;
        Guid service = iid;
        return (IApplicationViewCollection)provider.QueryService(ref service, ref iid);
    }

    /// <summary>
    /// With ComImport and InterfaceIsIUnknown, declared members map to vtable slots in order. The
    /// unused methods, including the three leading ones, hold the places of those that are called,
    /// so removing or reordering any of them shifts every later call.
    /// </summary>
    [ComImport, Guid("372E1D3B-38D3-42E4-A15B-8AB2B178F513"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IApplicationView
    {
        void GetIids(out ulong count, out nint iids);
        void GetRuntimeClassName(out nint name);
        void GetTrustLevel(out nint level);
        void SetFocus();
        void SwitchTo();
        void TryInvokeBack(nint callback);
        void GetThumbnailWindow(out nint window);
        void GetMonitor(out nint monitor);
        void GetVisibility(out int visibility);
        void SetCloak(int cloakType, int flags);
        void GetPosition(ref Guid guid, out nint position);
        void SetPosition(ref nint position);
        void InsertAfterWindow(nint window);
        void GetExtendedFramePosition(out Vanara.PInvoke.RECT position);
        void GetAppUserModelId([MarshalAs(UnmanagedType.LPWStr)] out string id);
        void SetAppUserModelId([MarshalAs(UnmanagedType.LPWStr)] string id);
        void IsEqualByAppUserModelId([MarshalAs(UnmanagedType.LPWStr)] string id, out int equal);
        void GetViewState(out uint state);
        void SetViewState(uint state);
        void GetNeediness(out int neediness);
        void GetLastActivationTimestamp(out ulong timestamp);
        void SetLastActivationTimestamp(ulong timestamp);
        void GetVirtualDesktopId(out Guid desktop);
        void SetVirtualDesktopId(ref Guid desktop);
        void GetShowInSwitchers(out int shows);
    }

    /// <summary>
    /// Only GetViewsByZOrder is called, but GetViews above it keeps it in its slot.
    /// </summary>
    [ComImport, Guid("1841C6D7-4F9D-42C0-AF41-8747538F10E5"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IApplicationViewCollection
    {
        void GetViews(out IObjectArray views);
        void GetViewsByZOrder(out IObjectArray views);
        void GetViewsByAppUserModelId([MarshalAs(UnmanagedType.LPWStr)] string id, out IObjectArray views);
        void GetViewForHwnd(nint window, out IApplicationView view);
    }

    [ComImport, Guid("92CA9DCD-5622-4BBA-A805-5E9F541BD8C9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IObjectArray
    {
        void GetCount(out uint count);
        void GetAt(uint index, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object element);
    }

    /// <summary>
    /// Methods without PreserveSig turn a failing HRESULT into an exception, so a refused
    /// QueryService throws rather than returning null.
    /// </summary>
    [ComImport, Guid("6D5140C1-7436-11CE-8034-00AA006009FA"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IServiceProvider10
    {
        [return: MarshalAs(UnmanagedType.IUnknown)]
        object QueryService(ref Guid service, ref Guid riid);
    }
}
