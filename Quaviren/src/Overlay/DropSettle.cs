using Avalonia.Threading;
using Quaviren.Composition;
using Quaviren.Composition.Chrome;
using Quaviren.Geometry.VirtualScreenSpace;

namespace Quaviren.Overlay;

/// <summary>
///     Lets the previews' drop finish before the real windows change, so both sides step from
///     one world to the next in the same composed frame.
///     Each moved region is covered by a bitmap of what it shows; the covers come down once an
///     app has committed at the arrived positions, because a bitmap and a window in the same
///     frame is exactly the seam this exists to remove.
/// </summary>
internal sealed partial class DropSettle(
    SurfaceScene scene,
    CompositionContentFactory contentFactory,
    VirtualScreen screen) : IDisposable
{
    private readonly SurfaceScene _scene = scene;
    private readonly CompositionContentFactory _contentFactory = contentFactory;
    private readonly VirtualScreen _screen = screen;
    private readonly List<ISettlingPreview> _gliding = [];
    private readonly List<RegionCover> _covers = [];
    private DispatcherTimer? _timer;
    private Action? _deferredMove;

    /// <summary>
    ///     Whether anything is gliding into place.
    /// </summary>
    public bool HasGliding => _gliding.Count > 0;

    public void Add(ISettlingPreview preview) => _gliding.Add(preview);

    public void Arm(Action deferredMove, TimeSpan glide)
    {
        _deferredMove = deferredMove;
        // The extra 60 ms lets the glide's last frame show before the landing starts.
        _timer = new DispatcherTimer { Interval = glide + TimeSpan.FromMilliseconds(60) };
        _timer.Tick += (_, _) => Land();
        _timer.Start();
    }

    /// <summary>
    ///     Lands the move at once, without the glide, and takes down any covers.
    /// </summary>
    public void Flush()
    {
        StopTimer();
        // With nothing pending there's no commit, so a Flush that has nothing to do leaves the
        // scene as it is.
        if (_gliding.Count == 0 && _covers.Count == 0 && _deferredMove is null) return;
        // The deferred move runs before the mirrors are rebuilt, so they show the windows in their
        // new places.
        RunDeferredMove();
        foreach (var preview in _gliding) preview.EndRideIntoMirror();
        _gliding.Clear();
        DropCovers();
        _scene.Commit();
    }

    /// <summary>
    ///     The glide is over: covers go up over the moved regions, the offsets drop, and the move
    ///     runs under them once that frame is on screen.
    /// </summary>
    private void Land()
    {
        StopTimer();
        // With nothing gliding nothing is covered, and a deferred move waits for Flush or Dispose.
        if (_gliding.Count == 0) return;
        foreach (var glider in _gliding)
        {
            // The cover must be captured before the offsets drop; once they drop the previews no
            // longer show the arrived state.
            var cover = _contentFactory.CaptureCover(OnScreen(glider.Bounds));
            cover.PlaceOver(glider.Bounds);
            _scene.AddOverlay(cover);
            _covers.Add(cover);
        }
        foreach (var glider in _gliding) glider.DropSettleOffset();
        _scene.Commit();
        // Blocks until the covers are on screen; a move run earlier could show the real windows
        // jump before the covers hide them.
        App.CompositionDevice.WaitUntilCommittedFrameIsOnScreen();
        MoveUnderCovers();
    }

    /// <summary>
    ///     The move and the rebuilt mirrors land under the covers, which come down once that
    ///     frame is on screen.
    /// </summary>
    private void MoveUnderCovers()
    {
        RunDeferredMove();
        foreach (var glider in _gliding) glider.EndRideIntoMirror();
        _gliding.Clear();
        _scene.Commit();
        // The covers come down only after the moved windows and rebuilt mirrors are on screen, so
        // neither frame shows a bitmap seam.
        App.CompositionDevice.WaitUntilCommittedFrameIsOnScreen();
        Uncover();
    }

    private void Uncover()
    {
        DropCovers();
        _scene.Commit();
    }

    private void DropCovers()
    {
        foreach (var cover in _covers)
        {
            _scene.Remove(cover);
            cover.Dispose();
        }
        _covers.Clear();
    }

    private void RunDeferredMove()
    {
        _deferredMove?.Invoke();
        _deferredMove = null;
    }

    private void StopTimer()
    {
        _timer?.Stop();
        _timer = null;
    }

    public void Dispose()
    {
        StopTimer();
        // A move that was armed still runs on dispose, so a drop is never lost halfway.
        RunDeferredMove();
        DropCovers();
    }
}
