/*
 * Uploads the calibrated shadow patches as composition surfaces, one set for active windows and
 * one for inactive windows, and shares them per composition device. The ConditionalWeakTable keys
 * on the device without keeping it alive, so each device gets its own textures, created on its
 * first SharedOn call.
 */
using System.Runtime.CompilerServices;
using VorticeEX;
using VorticeEX.DirectCompositionEX;
using Vortice.DirectComposition;

namespace Quaviren.Composition.Mirrors.Windows.DropShadows;

internal sealed class WindowDropShadowTextures
{
    private static readonly ConditionalWeakTable<CompositionDevice, WindowDropShadowTextures> SharedByDevice = new();

    private readonly IReadOnlyDictionary<WindowDropShadowPatch, IDCompositionSurface> _forActiveWindow;
    private readonly IReadOnlyDictionary<WindowDropShadowPatch, IDCompositionSurface> _forInactiveWindow;

    public static WindowDropShadowTextures SharedOn(CompositionDevice compositionDevice) =>
        SharedByDevice.GetValue(compositionDevice, it => new WindowDropShadowTextures(it));

    private WindowDropShadowTextures(CompositionDevice compositionDevice)
    {
        _forActiveWindow = Upload(compositionDevice, WindowDropShadowCalibration.ActiveWindow);
        _forInactiveWindow = Upload(compositionDevice, WindowDropShadowCalibration.InactiveWindow);
    }

    public IDCompositionSurface For(WindowDropShadowPatch patch, bool isActiveWindow) =>
        (isActiveWindow ? _forActiveWindow : _forInactiveWindow)[patch];

    /// <summary>
    /// One surface per patch value, filled from WindowDropShadowCalibration.PatchPixels.
    /// </summary>
    private static Dictionary<WindowDropShadowPatch, IDCompositionSurface> Upload(
        CompositionDevice compositionDevice, WindowDropShadowCalibration calibration) =>
        Enum.GetValues<WindowDropShadowPatch>()
            .ToDictionary(it => it, it => compositionDevice.CreateSurfaceFromPixels(calibration.PatchPixels(it)));
}
