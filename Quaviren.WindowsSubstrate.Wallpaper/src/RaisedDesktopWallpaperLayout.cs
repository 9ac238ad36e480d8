using Vanara.PInvoke;
using static Vanara.PInvoke.User32;

namespace Quaviren.WindowsSubstrate.WallpaperDisplayTakeover;

/// <summary>
/// Windows 11 24H2 and later. The icon view (<c>SHELLDLL_DefView</c>) now lives
/// directly under Progman instead of on its own dedicated window. Here we attach to
/// Progman as a child and place ourselves immediately beneath the icon view in
/// Z-order, so the content is drawn under the icons.
/// </summary>
internal sealed class RaisedDesktopWallpaperLayout : DesktopWallpaperLayout
{
    public override string Name => "Raised desktop (Windows 11 24H2 and later)";

    /// <summary>Progman is found and raised.</summary>
    public override bool Recognizes(ProgramManagerWindow desktop) =>
        desktop.Found && desktop.IsRaised;

    public override WallpaperAttachment? Attach(ProgramManagerWindow desktop, WallpaperContentWindow content)
    {
        // Same spawn request as the classic layout; here the WorkerW it produces is only watched,
        // never used as host.
        desktop.RequestWallpaperWorkerCreation();
        var worker = WallpaperWorkerWindow.UnderProgman(desktop);
        var icons = DesktopIconView.UnderProgman(desktop);
        // Both windows must exist; without the icon view there is no anchor to stack beneath.
        if (worker is null || icons is null) return null;

        // Layered with alpha 255 keeps the window fully opaque while opting it into layered
        // composition under Progman.
        content.MakeLayeredAndOpaque();
        content.MakeChildWindow();
        content.ParentIntoAndFill(desktop);
        // Runs after reparenting because Z-order placement is relative to siblings under the new
        // parent.
        content.PlaceJustBeneath(icons);

        // Hosted by Progman; the WorkerW under it is the window watched for destruction.
        return content.IsAttachedTo(desktop) ? new WallpaperAttachment(ParentHost: desktop, WatchedWorker: worker) : null;
    }

    public override void EnsureStackedBeneathIcons(ProgramManagerWindow desktop, WallpaperContentWindow content)
    {
        var icons = DesktopIconView.UnderProgman(desktop);
        // Checked first so that PlaceJustBeneath is not called when the order is already correct.
        if (icons is not null && !content.IsImmediatelyBeneath(icons))
            content.PlaceJustBeneath(icons);
    }
}
