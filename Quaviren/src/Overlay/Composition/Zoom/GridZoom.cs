using System.Diagnostics;
using System.Numerics;
using Quaviren.Composition.DeviceAdapters;
using Quaviren.Core.Threading;
using Quaviren.Settings.Animations;
using VorticeEX.DirectCompositionEX;

namespace Quaviren.Overlay.Composition.Zoom;

/// <summary>
/// Drives the grid scene between its two permanent faces and absorbs re-aims. It is a restructure only:
/// the chrome is animated in place and never rasterised here. One <see cref="WrappedZoomGroup"/> per
/// group rebases its cells about its own members, and the whole motion is four animated elements of one
/// matrix transform per group plus the chrome and outline opacity animations.
/// <br/><br/>
/// What the component demands of the presenter: <see cref="Wrap"/> hands in the groups the presenter
/// planned, each resting at identity or full zoom and able to play either way; <see cref="Animate"/> runs
/// the grid to full zoom or back out; <see cref="RedirectTo"/> re-aims one captured at full zoom onto the
/// tile just chosen. <see cref="Unwrap"/> returns every visual to the scene and frees the composites.
/// <see cref="Abort"/> — being disposed — unwinds on the spot.
/// </summary>
internal sealed class GridZoom : IDisposable
{
    private readonly GridScene _scene;

    /// <summary>
    /// Fires once the current leg has played out, and never otherwise. A leg is always redirectable until
    /// this fires, which is what lets the live re-aim and the exit-while-entering cut-over both be a fresh
    /// leg out of <see cref="ReAim"/> rather than a status check.
    /// </summary>
    private readonly OneShotUiThreadTimer _completion;

    /// <summary>
    /// The progress the current leg began from, and the one it aims at. A fresh leg begins where the last
    /// one has got to, so progress is continuous.
    /// </summary>
    private double _zoomFrom, _zoomTo;

    /// <summary>The style the current leg plays under, its duration included.</summary>
    private AnimationStyle _currentStyle;
    private readonly CompositionDevice _compositionDevice;
    private readonly List<WrappedZoomGroup> _groups = new();
    private readonly Stopwatch _playClock = new();

    private static readonly TimeSpan SettleMargin = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// The floor a scaled leg's duration never falls below. A leg over a sliver of the zoom span owes only
    /// a sliver of the full duration; below this the motion would be too brief to read, and the leg runs
    /// at this floor instead.
    /// </summary>
    private static readonly TimeSpan MinReverseDuration = TimeSpan.FromMilliseconds(40);

    public GridZoom(GridScene scene, CompositionDevice compositionDevice, IUiThread uiThread)
    {
        _scene = scene;
        _compositionDevice = compositionDevice;
        _completion = new OneShotUiThreadTimer(uiThread);
    }

    /// <summary>
    /// Lifts the scene apart into one zoom wrapper per supplied group, each cell reparented under its
    /// group and parked at full zoom or at identity.
    /// </summary>
    public void Wrap(IReadOnlyList<ZoomGroup> groups, bool atFullZoom)
    {
        _playClock.Reset();
        // Both ends start equal, so a leg begun before any animation samples progress from this
        // parked value: with the clock reset, CurrentProgress reads one and the lerp yields
        // exactly the parked zoom.
        _zoomFrom = _zoomTo = atFullZoom ? 1 : 0;
        foreach (var group in groups)
        {
            var wrapped = new WrappedZoomGroup(_scene, group, _compositionDevice);
            // Opacities are derived from the parked zoom, so a group parked at full zoom starts
            // with chrome at zero and outlines at zero, and one parked apart starts with both at
            // one.
            wrapped.Park(atFullZoom, (float)ChromeOpacityAt(_zoomTo), (float)OutlineOpacityAt(_zoomTo));
            _groups.Add(wrapped);
        }
    }

    /// <summary>Runs the grid to full zoom, <paramref name="toFullZoom"/>, or back out the way it came.</summary>
    public void Animate(bool toFullZoom, AnimationStyle style, Action onComplete) =>
        ReAim(toFullZoom ? 1 : 0, style, scaleDurationToRemainingSpan: true, onComplete);

    /// <summary>
    /// Re-aims the captured groups at the tile just chosen. Each group's focus and full-zoom fit are
    /// re-pointed first, then every group continues a fresh leg to its new fit.
    /// </summary>
    public void RedirectTo(IReadOnlyList<ZoomGroup> targets, AnimationStyle style, Action onComplete)
    {
        // Targets are matched to wrapped groups by index, so the caller must supply them in the
        // order Wrap received its groups and at least as many as are wrapped.
        for (var index = 0; index < _groups.Count; index++)
        {
            _groups[index].RetargetFocus(targets[index]);
        }

        // A redirect keeps the style's full duration rather than scaling it, since the span to the
        // new tile is not measured by the zoom progress, which stays at one.
        ReAim(1, style, scaleDurationToRemainingSpan: false, onComplete);
    }

    /// <summary>
    /// Aims the zoom at <paramref name="zoomTo"/>. Everything else is shared: the progress already made is
    /// sampled off the play clock, each group is retargeted by a fresh leg out of it, and one eased opacity
    /// leg writes the chrome from where it stands now.
    /// </summary>
    private void ReAim(double zoomTo, AnimationStyle style, bool scaleDurationToRemainingSpan, Action onComplete)
    {
        // Sampled before any field changes, because the progress belongs to the leg still running;
        // read after the restart below it would be near zero.
        var progress = CurrentProgress();
        // Progress blends the old leg's ends. Example: a leg from 0 to 1 that is 0.3 along gives a
        // new start of 0.3; reversing it to 0 then scales its duration to 0.3 of the full.
        var zoomFrom = _zoomFrom + progress * (_zoomTo - _zoomFrom);
        var duration = scaleDurationToRemainingSpan
            ? ScaledDuration(style.Duration, Math.Abs(zoomTo - zoomFrom))
            : style.Duration;
        var legStyle = style with { Duration = duration };

        // Both opacity animations are released at the end of this method; each cell holds the
        // curve once it has been handed over.
        using var chromeOpacity = CompositionAnimation.CreateCurve(
            _compositionDevice, ChromeOpacityAt(zoomFrom), ChromeOpacityAt(zoomTo), legStyle);
        var outlineWindow = OutlineFadeWindow(zoomFrom, zoomTo, legStyle.Easing);
        // With no outline window there is nothing to ramp, and the outlines are set directly to
        // their target opacity instead.
        using var outlinesOpacity = outlineWindow is { } window
            ? _compositionDevice.CreateRampOverPortionAnimation(
                OutlineOpacityAt(zoomFrom), OutlineOpacityAt(zoomTo),
                window.Start, window.End, legStyle.Duration)
            : null;
        foreach (var group in _groups)
        {
            // Any target below one aims at identity; only a target of one or more aims at the
            // group's current full-zoom fit.
            group.ContinueLegTo(
                zoomTo >= 1 ? group.FullZoomFit : ZoomFit.Identity, progress, legStyle);
            group.FadeChromeOverPreviews(chromeOpacity);
            if (outlinesOpacity is { } outlines)
            {
                group.FadeOutlines(outlines);
            }
            else
            {
                group.SetOutlinesOpacity((float)OutlineOpacityAt(zoomTo));
            }
        }

        // One commit publishes every group's transform and opacity change together, so no frame
        // shows some groups retargeted and others not.
        _compositionDevice.Commit();
        _zoomFrom = zoomFrom;
        _zoomTo = zoomTo;
        _currentStyle = legStyle;
        _playClock.Restart();
        // The settle margin lets the composition clock finish its last frame before completion
        // fires. Scheduling again replaces the earlier callback, so a superseded leg never reports
        // completion.
        _completion.Schedule(legStyle.Duration + SettleMargin, () =>
        {
            // Stopping the clock makes CurrentProgress read one afterwards, so the next leg starts
            // from this leg's target.
            _playClock.Stop();
            onComplete();
        });
    }

    /// <summary>
    /// The current leg's eased progress right now, read off the play clock. One when no leg is running,
    /// so a settled leg reads as having reached its target.
    /// </summary>
    private double CurrentProgress()
    {
        if (!_playClock.IsRunning)
        {
            return 1;
        }

        var style = _currentStyle;
        // The clock ratio is clamped, so time running past the end still reads the leg's end and
        // never goes beyond it.
        var timeProgress = Math.Clamp(_playClock.Elapsed.TotalSeconds / style.Duration.TotalSeconds, 0, 1);
        return style.Easing.ProgressAt(timeProgress);
    }

    /// <summary>
    /// The zoom at which outlines have faded out completely; between zero and this they fall
    /// linearly, so zoom 0.3 gives opacity 0.5.
    /// </summary>
    private const double OutlineGoneAtZoom = 0.6;

    /// <summary>The chrome opacity a group rests at at <paramref name="zoom"/>.</summary>
    private static double ChromeOpacityAt(double zoom) => 1 - zoom;

    /// <summary>
    /// The outline opacity a group rests at at <paramref name="zoom"/>: full at the apart end, fading to
    /// none by <see cref="OutlineGoneAtZoom"/>.
    /// </summary>
    private static double OutlineOpacityAt(double zoom) =>
        Math.Clamp((OutlineGoneAtZoom - zoom) / OutlineGoneAtZoom, 0, 1);

    /// <summary>
    /// The clock fraction window over which a leg's outline overlay ramps between its opacities: the slice
    /// of the leg that crosses the gone-band, measured through the same <paramref name="easing"/> that
    /// paces the motion itself. Absent when the leg has no span or lies wholly above the gone-band.
    /// </summary>
    private static ClockFractionWindow? OutlineFadeWindow(double zoomFrom, double zoomTo, EasingCurve easing)
    {
        var low = Math.Min(zoomFrom, zoomTo);
        var high = Math.Max(zoomFrom, zoomTo);
        // A zero span would divide by zero in ClockAt, and a leg wholly at or above the gone zoom
        // keeps outlines at zero throughout, so neither needs a ramp.
        if (high - low <= 0 || low >= OutlineGoneAtZoom)
        {
            return null;
        }

        // The ramp ends where the leg leaves the band: at the gone zoom, or at the leg's upper end
        // if that lies lower.
        var near = Math.Min(OutlineGoneAtZoom, high);
        var atLow = ClockAt(low);
        var atNear = ClockAt(near);
        // Ordered by min and max because on a zoom-out leg the low zoom is reached last, so its
        // clock fraction is the larger one.
        return new ClockFractionWindow(Math.Min(atLow, atNear), Math.Max(atLow, atNear));

        double ClockAt(double zoom)
        {
            // Maps a zoom to a fraction of the leg's progress, then back through the easing to
            // clock time. Example: for 0 to 1 under linear easing, zoom 0.6 gives clock fraction
            // 0.6.
            return easing.TimeForProgress((zoom - zoomFrom) / (zoomTo - zoomFrom));
        }
    }

    /// <summary>
    /// The duration a leg's full duration scales to over <paramref name="spanFraction"/> of a full span,
    /// floored at <see cref="MinReverseDuration"/>. The legs of <see cref="Animate"/> go through this, so a
    /// leg from any mid-zoom progress runs at the same per-unit-of-span rate as a full engage or disengage.
    /// </summary>
    private static TimeSpan ScaledDuration(TimeSpan full, double spanFraction)
    {
        // Example: a 300 ms full duration over a 0.1 span gives 30 ms, which the 40 ms floor
        // raises to 40 ms.
        var scaled = full * spanFraction;
        return scaled < MinReverseDuration ? MinReverseDuration : scaled;
    }

    /// <summary>
    /// Returns every tile to the scene and frees the composites, cancelling any pending completion.
    /// </summary>
    public void Unwrap()
    {
        // Cancelled first so a pending completion cannot fire into groups that are being torn
        // down.
        _completion.Cancel();
        _playClock.Reset();
        // Unwrapped cells rest at the apart look, which matches zoom zero.
        _zoomFrom = _zoomTo = 0;
        foreach (var group in _groups)
        {
            group.Unwrap();
            group.Dispose();
        }

        _groups.Clear();
        _compositionDevice.Commit();
    }

    /// <summary>
    /// Unwinds on the spot through <see cref="Unwrap"/>; does nothing when no group is wrapped.
    /// </summary>
    public void Abort()
    {
        // Guards repeated disposal and the case where nothing was ever wrapped, so Unwrap and its
        // commit run only while groups exist.
        if (_groups.Count == 0)
        {
            return;
        }

        Unwrap();
    }

    public void Dispose() => Abort();
}
