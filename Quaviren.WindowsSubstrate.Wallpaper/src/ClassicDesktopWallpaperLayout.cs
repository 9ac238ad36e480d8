namespace Quaviren.WindowsSubstrate.WallpaperDisplayTakeover;

/// <summary>
/// The pre-monolithic desktop stack (Windows 8/10/11 through 23H2). We ask Progman
/// for a <c>WorkerW</c>, shove ourselves inside it as a child window, and let Windows
/// treat us exactly like its own wallpaper renderer — downside being that the desktop
/// icons now live on a separate, icons-only <c>WorkerW</c>, sitting above us.
/// </summary>
internal sealed class ClassicDesktopWallpaperLayout : DesktopWallpaperLayout
{
    public override string Name => "Classic desktop (Windows 8 – Windows 11 23H2)";

    /// <summary>
    /// A raised desktop is the one shape we defer to <see cref="RaisedDesktopWallpaperLayout"/>;
    /// any other found desktop counts as classic.
    /// </summary>
    public override bool Recognizes(ProgramManagerWindow desktop) => desktop.Found && !desktop.IsRaised;

    public override WallpaperAttachment? Attach(ProgramManagerWindow desktop, WallpaperContentWindow content)
    {
        // Explorer only creates the WorkerW in answer to the spawn message, so it has to be sent
        // before searching for it.
        desktop.RequestWallpaperWorkerCreation();
        var worker = WallpaperWorkerWindow.BehindIcons();
        // Null here lets TryCreate restore the content window before anything else depends on it.
        if (worker is null) return null;

        // Child style must be set before reparenting, or the window keeps its top-level frame
        // inside the WorkerW.
        content.MakeChildWindow();
        content.ParentIntoAndFill(worker);

        // The WorkerW is both the host and the window watched for destruction.
        return content.IsAttachedTo(worker) ? new WallpaperAttachment(ParentHost: worker, WatchedWorker: worker) : null;
    }
}
