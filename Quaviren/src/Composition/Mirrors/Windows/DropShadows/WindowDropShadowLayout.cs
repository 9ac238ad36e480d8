/*
 * Computes where each shadow patch goes for a frame of a given size, inside a box that extends
 * Margin beyond the frame on every side, with the origin at the box's top-left. Corners are
 * translated to the box's four corners; edge slices are scaled to fill the gaps between corners
 * and then translated.
 */
using System.Numerics;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;

namespace Quaviren.Composition.Mirrors.Windows.DropShadows;

internal static class WindowDropShadowLayout
{
    private const float MarginDips = WindowDropShadowCalibration.Margin;
    private const float CornerPatchSizeDips = WindowDropShadowCalibration.CornerPatchSize;

    /// both sides have to clear the texture's 96dip inset, or adjacent patches overlap
    public static bool FitsFrame(ScreenSize frameSize)
        => frameSize.Width >= 2 * WindowDropShadowCalibration.CornerInset &&
           frameSize.Height >= 2 * WindowDropShadowCalibration.CornerInset;

    /// <summary>
    /// Example for an 800×600 frame: the outer box is 1120×920, right corners sit at x 864 and
    /// bottom corners at y 664, top and bottom strips are 608 wide from x 256, side strips are 408
    /// high from y 256, the bottom strip sits at y 760 and the right strip at x 960.
    /// </summary>
    public static Matrix3x2 TransformFor(WindowDropShadowPatch patch, ScreenSize frameSize)
    {
        var width = (float)frameSize.Width;
        var height = (float)frameSize.Height;
        var outerWidth = width + 2 * MarginDips;
        var outerHeight = height + 2 * MarginDips;
        var rightPatchX = outerWidth - CornerPatchSizeDips;
        var bottomPatchY = outerHeight - CornerPatchSizeDips;
        var stripInnerWidth = rightPatchX - CornerPatchSizeDips;
        var stripInnerHeight = bottomPatchY - CornerPatchSizeDips;

        return patch switch
        {
            WindowDropShadowPatch.CornerTopLeft => Matrix3x2.Identity,
            WindowDropShadowPatch.CornerTopRight => Matrix3x2.CreateTranslation(rightPatchX, 0),
            WindowDropShadowPatch.CornerBottomLeft => Matrix3x2.CreateTranslation(0, bottomPatchY),
            WindowDropShadowPatch.CornerBottomRight => Matrix3x2.CreateTranslation(rightPatchX, bottomPatchY),
            WindowDropShadowPatch.EdgeTop =>
                Matrix3x2.CreateScale(stripInnerWidth, yScale: 1) *
                Matrix3x2.CreateTranslation(CornerPatchSizeDips, 0),
            WindowDropShadowPatch.EdgeBottom =>
                Matrix3x2.CreateScale(stripInnerWidth, yScale: 1) *
                Matrix3x2.CreateTranslation(CornerPatchSizeDips, outerHeight - MarginDips),
            WindowDropShadowPatch.EdgeLeft =>
                Matrix3x2.CreateScale(xScale: 1, stripInnerHeight) *
                Matrix3x2.CreateTranslation(0, CornerPatchSizeDips),
            WindowDropShadowPatch.EdgeRight =>
                Matrix3x2.CreateScale(xScale: 1, stripInnerHeight) *
                Matrix3x2.CreateTranslation(outerWidth - MarginDips, CornerPatchSizeDips),
            _ => throw new ArgumentOutOfRangeException(nameof(patch)),
        };
    }
}
