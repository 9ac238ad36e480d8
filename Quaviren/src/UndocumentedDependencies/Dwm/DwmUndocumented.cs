using System.Runtime.InteropServices;
using Quaviren.Foundation.Infrastructure;
using Vanara.PInvoke;

namespace Quaviren.UndocumentedDependencies.Dwm;

/// <summary>
/// The DWM's undocumented shared-visual exports: a DirectComposition visual that shows a live
/// thumbnail of one window, or of a chosen set of windows, inside this process's own composition
/// device.
/// </summary>
[AntiCorruptionLayer]
internal static class DwmUndocumented
{
    private const string DwmApiLibrary = "dwmapi.dll";

    /// <summary>A visual showing <paramref name="source"/>'s thumbnail, hosted by <paramref name="host"/>.</summary>
    [DllImport(DwmApiLibrary)]
    public static extern HRESULT DwmpCreateSharedThumbnailVisual(
        HWND host,
        HWND source,
        uint flags,
        ref DwmApi.DWM_THUMBNAIL_PROPERTIES properties,
        nint compositionDevice,
        ref nint visual,
        ref nint thumbnail);

    /// <summary>A visual showing a set of windows, chosen afterwards with <see cref="DwmpUpdateSharedMultiWindowVisual"/>.</summary>
    [DllImport(DwmApiLibrary)]
    public static extern HRESULT DwmpCreateSharedMultiWindowVisual(
        HWND host,
        nint compositionDevice,
        out nint visual,
        out nint thumbnail);

    /// <summary>
    /// Chooses the windows a multi-window visual shows: the <paramref name="include"/> handles, minus
    /// the <paramref name="exclude"/> ones, read from <paramref name="source"/> and drawn at
    /// <paramref name="destination"/>.
    /// </summary>
    [DllImport(DwmApiLibrary)]
    public static extern HRESULT DwmpUpdateSharedMultiWindowVisual(
        nint thumbnail,
        nint include,
        int includeCount,
        nint exclude,
        int excludeCount,
        ref RECT source,
        ref SIZE destination,
        uint flags);
}
