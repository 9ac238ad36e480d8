/*
 * Drop shadow for one mirrored window, built as a container visual that holds one child visual per
 * shadow patch. Each patch shows a surface from the shared WindowDropShadowTextures, switched
 * between the active and inactive sets, and WindowDropShadowLayout places it for the current frame
 * size.
 */
using System.Numerics;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Vortice.DirectComposition;
using VorticeEX;
using VorticeEX.DirectCompositionEX;

namespace Quaviren.Composition.Mirrors.Windows.DropShadows;

internal sealed class WindowDropShadow : IDisposable
{
    private readonly WindowDropShadowTextures _textures;
    private readonly IReadOnlyDictionary<WindowDropShadowPatch, IDCompositionVisual> _patchVisuals;
    private bool _isActiveWindow;

    public IDCompositionVisual Visual { get; }

    public WindowDropShadow(CompositionDevice compositionDevice, WindowDropShadowTextures textures,
        ScreenSize frameSize)
    {
        _textures = textures;
        Visual = compositionDevice.CreateVisual();
        _patchVisuals = Enum.GetValues<WindowDropShadowPatch>()
            .ToDictionary(it => it, _ => compositionDevice.CreateVisual());

        foreach (var (patch, visual) in _patchVisuals)
        {
            // Starts on the inactive textures to agree with _isActiveWindow's default of false.
            visual.SetContent(_textures.For(patch, isActiveWindow: false));
            Visual.AddTopVisual(visual);
        }

        ResizeTo(frameSize);
    }

    public void PlaceFrameTopLeftAt(Vector2 frameTopLeftInMirror)
    {
        // Patch transforms put the frame's corner at (Margin, Margin), so the container shifts
        // back by Margin: a frame at (0,0) puts the container at (-160,-160).
        Visual.SetTransform(Matrix3x2.CreateTranslation(
            frameTopLeftInMirror.X - WindowDropShadowCalibration.Margin,
            frameTopLeftInMirror.Y - WindowDropShadowCalibration.Margin));
    }

    public void ResizeTo(ScreenSize frameSize)
    {
        foreach (var (patch, visual) in _patchVisuals)
            visual.SetTransform(WindowDropShadowLayout.TransformFor(patch, frameSize));
    }

    public bool SetIsActiveWindow(bool isActiveWindow)
    {
        // Returns false and leaves all content alone when the state is unchanged.
        if (isActiveWindow == _isActiveWindow) return false;
        _isActiveWindow = isActiveWindow;
        foreach (var (patch, visual) in _patchVisuals)
            visual.SetContent(_textures.For(patch, _isActiveWindow));
        return true;
    }

    public void Dispose()
    {
        foreach (var visual in _patchVisuals.Values) visual.Dispose();
        Visual.Dispose();
    }
}
