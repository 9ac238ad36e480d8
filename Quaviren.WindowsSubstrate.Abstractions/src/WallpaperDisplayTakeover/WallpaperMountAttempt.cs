namespace Quaviren.WindowsSubstrate.Abstractions.WallpaperDisplayTakeover;

#nullable enable

/// <summary>
/// Describes the result of attempting to mount into the current desktop shell implementation.
/// </summary>
public abstract record WallpaperMountAttempt
{
    /// <summary>
    /// Private so only the nested Mounted and UnsupportedDesktop records can derive, keeping the
    /// possible outcomes limited to these two.
    /// </summary>
    private WallpaperMountAttempt()
    {
    }

    /// <summary>
    /// A usable <see cref="IWallpaperMount"/> was created.
    /// </summary>
    public sealed record Mounted(IWallpaperMount Mount) : WallpaperMountAttempt;

    /// <summary>
    /// No supported desktop implementation was detected.
    /// </summary>
    public sealed record UnsupportedDesktop(string Reason) : WallpaperMountAttempt;
}
