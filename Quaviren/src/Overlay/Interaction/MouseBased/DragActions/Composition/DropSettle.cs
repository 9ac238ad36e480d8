using Quaviren.Core.Threading;
using Quaviren.Geometry.CoordinateSystems.OverlaySpace;
using Quaviren.Overlay.Composition;
using Quaviren.Overlay.Composition.Chrome;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using VorticeEX.DirectCompositionEX;

namespace Quaviren.Overlay.Interaction.MouseBased.DragActions.Composition;

/// <summary>
/// A drop's settle, played strictly one step at a time: each preview glides, a cover over each
/// gliding preview shows up once that arrival frame is on screen, then the deferred move runs
/// and the ride state is shed, and the covers drop once that frame is on screen too.
/// </summary>
internal sealed class DropSettle : IDisposable
{
    /// <summary>
    /// Added to the glide time so the landing fires after the last animated frame.
    /// </summary>
    private static readonly TimeSpan LandMargin = TimeSpan.FromMilliseconds(60);

    private readonly GridScene _scene;
    private readonly VirtualScreen _screen;
    private readonly CompositionDevice _compositionDevice;
    private readonly OneShotUiThreadTimer _landing;

    private readonly List<ISettlingPreview> _gliding = [];
    private readonly List<PreviewCover> _covers = [];

    private Action? _deferredMove;

    public DropSettle(GridScene scene, VirtualScreen screen, CompositionDevice compositionDevice, IUiThread uiThread)
    {
        _scene = scene;
        _screen = screen;
        _compositionDevice = compositionDevice;
        _landing = new OneShotUiThreadTimer(uiThread);
    }

    public bool HasGliding => _gliding.Count > 0;

    /// Whether a drop is in flight - its glide or its uncover has not yet landed.
    public bool HasUnlandedDrop => _gliding.Count > 0 || _deferredMove is not null;

    public void Add(ISettlingPreview preview) => _gliding.Add(preview);

    /// Schedules the arrival after the glide has played; <paramref name="deferredMove"/> is
    /// what that landing carries out, beneath its cover.
    public void Arm(Action? deferredMove, TimeSpan glide)
    {
        _deferredMove = deferredMove;
        // Rescheduling the timer replaces any landing still pending.
        _landing.Schedule(glide + LandMargin, Land);
    }

    /// Lands an in-flight drop outright, synchronously: the deferred move runs, the gliding
    /// previews end their ride, the covers shed. Does nothing when no drop is in flight.
    public void Flush()
    {
        // Stops a pending landing so it cannot also run the move.
        _landing.Cancel();

        if (_gliding.Count == 0 && _covers.Count == 0 && _deferredMove is null)
            return;

        // The move runs before ride state is shed, as in a normal landing.
        RunDeferredMove();

        foreach (var preview in _gliding)
            preview.EndRideIntoMirror();

        _gliding.Clear();

        DropCovers();

        _compositionDevice.Commit();
    }

    private void Land()
    {
        // Nothing glided, so a deferred move set by Arm stays until Flush or Dispose.
        if (_gliding.Count == 0)
            return;

        foreach (var preview in _gliding)
        {
            // Captures what is on screen at the preview's bounds to freeze the arrival frame.
            var cover = PreviewCover.Capture(OnScreen(preview.Bounds), _compositionDevice);
            cover.PlaceOver(preview.Bounds);
            _scene.AddAbovePreviews(cover);
            _covers.Add(cover);
        }

        // Offsets are dropped under the covers, so the snap is never seen.
        foreach (var preview in _gliding)
            preview.DropSettleOffset();

        _compositionDevice.Commit();

        // The move runs only once the covers are on screen.
        _compositionDevice.WaitUntilCommittedFrameIsOnScreen();

        MoveUnderCovers();
    }

    /// The move after the cover is on screen; the ride state is shed afterwards and the covers
    /// drop once that frame is on screen too.
    private void MoveUnderCovers()
    {
        RunDeferredMove();

        foreach (var preview in _gliding)
            preview.EndRideIntoMirror();

        _gliding.Clear();

        _compositionDevice.Commit();

        // The covers stay until the frame with the moved windows is shown, so no intermediate
        // state leaks.
        _compositionDevice.WaitUntilCommittedFrameIsOnScreen();

        Uncover();
    }

    private void Uncover()
    {
        DropCovers();
        _compositionDevice.Commit();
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
        // Cleared after invoking so Flush, Land and Dispose run it at most once.
        _deferredMove = null;
    }

    /// The overlay draws at the virtual screen's origin, so overlay space is that truth
    /// translated by one offset.
    private ScreenRect OnScreen(OverlayRect overlayRect) => new(
        new ScreenPoint(_screen.Bounds.Left + overlayRect.Left, _screen.Bounds.Top + overlayRect.Top),
        new ScreenSize(overlayRect.Width, overlayRect.Height));

    public void Dispose()
    {
        _landing.Cancel();

        // Disposal still carries out a pending move, so a released drop is never lost.
        RunDeferredMove();

        DropCovers();
    }
}
