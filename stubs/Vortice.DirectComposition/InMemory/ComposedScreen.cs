// Stand-in read-back (not a Vortice type): what DirectComposition shows on each window after the last Commit of the
// device that composes it — the committed visual trees, one per composition target.
using System.Diagnostics;
using System.Numerics;

namespace Vortice.InMemory;

/// <summary>
/// The committed state of every composition target: a <see cref="ComposedTarget"/> is taken of each of a device's
/// targets when that device commits, and replaces the one its previous commit left. A target released since the
/// previous commit no longer shows after the next one, and nothing a device composed shows once the device and all
/// its objects are released. Changes made but not yet committed never show here.
/// </summary>
public static class ComposedScreen
{
    private static readonly Dictionary<nint, ComposedTarget> Committed = new();
    private static readonly Dictionary<nint, int> Commits = new();

    /// <summary>Every committed target, in the order the targets were created.</summary>
    public static IReadOnlyList<ComposedTarget> Targets
    {
        get
        {
            lock (NativeObjects.Gate) return Committed.Values.OrderBy(it => it.NativePointer).ToList();
        }
    }

    /// <summary>The committed target composing window <paramref name="hwnd"/> above (topmost) or below its own content.</summary>
    public static ComposedTarget? TargetOn(nint hwnd, bool topmost = true) =>
        Targets.SingleOrDefault(it => it.Hwnd == hwnd && it.Topmost == topmost);

    /// <summary>The committed targets of the composition device whose pointer is <paramref name="devicePointer"/>.</summary>
    public static IReadOnlyList<ComposedTarget> TargetsOf(nint devicePointer) =>
        Targets.Where(it => it.DevicePointer == devicePointer).ToList();

    /// <summary>How many times the composition device whose pointer is <paramref name="devicePointer"/> has committed.</summary>
    public static int CommitsOf(nint devicePointer)
    {
        lock (NativeObjects.Gate) return Commits.GetValueOrDefault(devicePointer);
    }

    /// <summary>Publishes one commit of a device; the caller holds <see cref="NativeObjects.Gate"/>.</summary>
    internal static void Publish(nint devicePointer, int commit, IEnumerable<ComposedTarget> live, IEnumerable<nint> released)
    {
        Commits[devicePointer] = commit;
        foreach (var target in released) Committed.Remove(target);
        foreach (var target in live) Committed[target.NativePointer] = target;
    }

    /// <summary>Removes what a device that has gone away composed; the caller holds <see cref="NativeObjects.Gate"/>.</summary>
    internal static void Withdraw(nint devicePointer)
    {
        foreach (var target in Committed.Values.Where(it => it.DevicePointer == devicePointer).ToList()) Committed.Remove(target.NativePointer);
    }
}

/// <summary>A committed composition target: the window it composes, where, and its root visual.</summary>
/// <param name="NativePointer">The target object's pointer.</param>
/// <param name="DevicePointer">The pointer of the composition device that created it.</param>
/// <param name="Hwnd">The window it composes.</param>
/// <param name="Topmost">Whether it composes above the window's own content (otherwise below it).</param>
/// <param name="Root">The root visual, or null when none is set.</param>
/// <param name="Commit">The device's commit number (1 for its first commit) this state comes from.</param>
/// <param name="CommittedAt">The <see cref="Stopwatch"/> timestamp of that commit.</param>
public sealed record ComposedTarget(nint NativePointer, nint DevicePointer, nint Hwnd, bool Topmost, ComposedVisual? Root, int Commit, long CommittedAt);

/// <summary>A committed visual with its properties and its children.</summary>
/// <param name="NativePointer">The visual object's pointer (compare with a live visual's <c>NativePointer</c>).</param>
/// <param name="OffsetX">The horizontal offset.</param>
/// <param name="OffsetY">The vertical offset.</param>
/// <param name="Transform">The transform: a matrix, or a matrix transform object's elements; null when none is set.</param>
/// <param name="Clip">The clip rectangle (left, top, right, bottom), or null when none is set.</param>
/// <param name="Opacity">The opacity (1 unless set).</param>
/// <param name="Content">The surface shown as content, or null.</param>
/// <param name="Children">The children from bottom to top of the z-order.</param>
public sealed record ComposedVisual(
    nint NativePointer,
    ComposedValue OffsetX,
    ComposedValue OffsetY,
    ComposedTransform? Transform,
    RawRectF? Clip,
    ComposedValue Opacity,
    ComposedSurface? Content,
    IReadOnlyList<ComposedVisual> Children)
{
    /// <summary>This visual and every visual beneath it, parents before their children, bottom child first.</summary>
    public IEnumerable<ComposedVisual> SelfAndDescendants() => Children.SelectMany(it => it.SelfAndDescendants()).Prepend(this);
}

/// <summary>
/// A property's value: a constant, or an animation function with the moment it started — the commit that
/// applied it. An animated value not yet committed has no start.
/// </summary>
/// <param name="Constant">The constant value (ignored when <see cref="Animation"/> is set).</param>
/// <param name="Animation">The animation function, or null for a constant.</param>
/// <param name="StartedAtCommit">The device commit number that started the animation.</param>
/// <param name="StartedAt">The <see cref="Stopwatch"/> timestamp of that commit.</param>
public sealed record ComposedValue(float Constant, AnimationCurve? Animation, int? StartedAtCommit, long? StartedAt)
{
    public bool IsAnimated => Animation is not null;

    /// <summary>The value <paramref name="afterStart"/> after the animation started (the constant, if not animated).</summary>
    public float ValueAt(TimeSpan afterStart) => Animation?.ValueAt(afterStart) ?? Constant;

    /// <summary>The value at <see cref="Stopwatch"/> timestamp <paramref name="timestamp"/>.</summary>
    /// <exception cref="InvalidOperationException">The animation has not been committed, so it has no start.</exception>
    public float ValueAtTimestamp(long timestamp) => Animation is null
        ? Constant
        : ValueAt(Stopwatch.GetElapsedTime(StartedAt ?? throw new InvalidOperationException("The animation has not been committed yet."), timestamp));
}

/// <summary>
/// A 3×2 transform as its six elements, by row and column: (0,0)=M11, (0,1)=M12, (1,0)=M21, (1,1)=M22,
/// (2,0)=M31 (x translation), (2,1)=M32 (y translation).
/// </summary>
/// <param name="TransformObject">The pointer of the matrix transform object, or zero for a matrix set directly.</param>
/// <param name="Elements">The six elements in row order.</param>
public sealed record ComposedTransform(nint TransformObject, IReadOnlyList<ComposedValue> Elements)
{
    public ComposedValue Element(int row, int column) => Elements[row * 2 + column];

    /// <summary>The matrix with every element taken <paramref name="afterStart"/> after its own animation started.</summary>
    public Matrix3x2 MatrixAt(TimeSpan afterStart) => Build(it => it.ValueAt(afterStart));

    /// <summary>The matrix at <see cref="Stopwatch"/> timestamp <paramref name="timestamp"/>.</summary>
    public Matrix3x2 MatrixAtTimestamp(long timestamp) => Build(it => it.ValueAtTimestamp(timestamp));

    private Matrix3x2 Build(Func<ComposedValue, float> value) =>
        new(value(Elements[0]), value(Elements[1]), value(Elements[2]), value(Elements[3]), value(Elements[4]), value(Elements[5]));
}

/// <summary>A surface's drawn pixels: premultiplied BGRA, four bytes a pixel, rows top to bottom without padding.</summary>
/// <param name="NativePointer">The surface object's pointer.</param>
/// <param name="Width">Width in pixels.</param>
/// <param name="Height">Height in pixels.</param>
/// <param name="Pixels">The pixels; empty when the surface was never drawn.</param>
public sealed record ComposedSurface(nint NativePointer, int Width, int Height, ReadOnlyMemory<byte> Pixels)
{
    public bool IsDrawn => !Pixels.IsEmpty;

    /// <summary>The pixel at column <paramref name="x"/>, row <paramref name="y"/> as premultiplied blue, green, red, alpha.</summary>
    public (byte Blue, byte Green, byte Red, byte Alpha) PixelAt(int x, int y)
    {
        if (!IsDrawn) throw new InvalidOperationException("The surface was never drawn.");
        if ((uint)x >= (uint)Width || (uint)y >= (uint)Height) throw new ArgumentOutOfRangeException(nameof(x), $"({x}, {y}) is outside {Width}x{Height}.");
        var pixel = Pixels.Span.Slice((y * Width + x) * 4, 4);
        return (pixel[0], pixel[1], pixel[2], pixel[3]);
    }
}
