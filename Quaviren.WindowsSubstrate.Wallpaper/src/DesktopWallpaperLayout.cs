namespace Quaviren.WindowsSubstrate.WallpaperDisplayTakeover;

/// <summary>
/// One of the undocumented ways Windows exposes for drawing behind the desktop icons.
/// From Windows 11 24H2 the shell window layout was restructured, so each layout is
/// responsible for detecting which shape it recognises and for doing the attach
/// correctly on that shape.
/// </summary>
internal abstract class DesktopWallpaperLayout
{
    /// <summary>
    /// Used only for display and diagnostics; it plays no part in choosing a layout.
    /// </summary>
    public abstract string Name { get; }

    /// <summary>True only for the exact shape this layout knows how to attach to.</summary>
    public abstract bool Recognizes(ProgramManagerWindow desktop);

    /// <summary>Attaches <paramref name="content"/> as the wallpaper, or returns null when the shape turned out not to be what it expected.</summary>
    public abstract WallpaperAttachment? Attach(ProgramManagerWindow desktop, WallpaperContentWindow content);

    /// <summary>
    /// Reasserts wallpaper-beneath-icons after something has reordered Z-order.
    /// Classic desktop has nothing to check — our placement is structural, not
    /// positional — so this defaults to a no-op; raised desktop overrides it.
    /// </summary>
    public virtual void EnsureStackedBeneathIcons(ProgramManagerWindow desktop, WallpaperContentWindow content) { }
}
