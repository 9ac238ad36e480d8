// Stand-in for Vortice.DirectComposition.IDCompositionDevice (dcomp.dll's IDCompositionDevice): the members the tree
// calls — it creates visuals, targets, surfaces, animations and matrix transforms, and Commit publishes every
// change made since the previous commit as one batch (read back through Vortice.InMemory.ComposedScreen).
using System.Diagnostics;
using SharpGen.Runtime;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.InMemory;

namespace Vortice.DirectComposition;

/// <summary>A DirectComposition device.</summary>
public class IDCompositionDevice : InMemoryComObject
{
    public IDCompositionDevice(nint nativePtr) : base(nativePtr) => Require<CompositionDeviceObject>();

    private TResult With<TResult>(Func<CompositionDeviceObject, TResult> call) => NativeObjects.With(this, call);

    /// <summary>Creates a visual with no children, no content, zero offsets, no transform or clip, and opacity 1.</summary>
    public IDCompositionVisual CreateVisual() => With(device => new IDCompositionVisual(new VisualObject(device).Pointer));

    /// <summary>
    /// Creates a target composing window <paramref name="hwnd"/> above (<paramref name="topmost"/>) or below its own
    /// content. Fails with E_INVALIDARG for a null window, and with DCOMPOSITION_ERROR_WINDOW_ALREADY_COMPOSED when a
    /// live target already composes that window at that level.
    /// </summary>
    public Result CreateTargetForHwnd(nint hwnd, bool topmost, out IDCompositionTarget target)
    {
        lock (NativeObjects.Gate)
        {
            target = null!;
            var device = NativeObjects.Of<CompositionDeviceObject>(this);
            if (hwnd == 0) return Result.InvalidArg;
            if (TargetObject.Composing(hwnd, topmost)) return DCompositionErrors.WindowAlreadyComposed;
            target = new IDCompositionTarget(new TargetObject(device, hwnd, topmost).Pointer);
            return Result.Ok;
        }
    }

    /// <summary>
    /// Creates a surface of the given size, drawn on through <see cref="IDCompositionSurface.BeginDraw{T}"/>. The
    /// device must have been created over a Direct3D device; the in-memory renderer keeps
    /// <see cref="Format.B8G8R8A8_UNorm"/> pixels (which need <see cref="DeviceCreationFlags.BgraSupport"/>) that are
    /// premultiplied or opaque.
    /// </summary>
    public Result CreateSurface(uint width, uint height, Format pixelFormat, AlphaMode alphaMode, out IDCompositionSurface surface)
    {
        lock (NativeObjects.Gate)
        {
            surface = null!;
            var device = NativeObjects.Of<CompositionDeviceObject>(this);
            if (device.RenderingDevice is not { } renderingDevice) return Result.InvalidArg;
            if (width == 0 || height == 0 || width > 16384 || height > 16384) return Result.InvalidArg;
            if (pixelFormat != Format.B8G8R8A8_UNorm || !renderingDevice.Flags.HasFlag(DeviceCreationFlags.BgraSupport)) return Result.InvalidArg;
            if (alphaMode is not (AlphaMode.Premultiplied or AlphaMode.Ignore)) return Result.InvalidArg;
            surface = new IDCompositionSurface(new SurfaceObject(device, (int)width, (int)height).Pointer);
            return Result.Ok;
        }
    }

    /// <summary>Creates an animation with no segments.</summary>
    public IDCompositionAnimation CreateAnimation() => With(device => new IDCompositionAnimation(new AnimationObject(device).Pointer));

    /// <summary>Creates a matrix transform holding the identity.</summary>
    public IDCompositionMatrixTransform CreateMatrixTransform() =>
        With(device => new IDCompositionMatrixTransform(new MatrixTransformObject(device).Pointer));

    /// <summary>
    /// Publishes every change made through this device since its previous commit: each of its targets shows its
    /// tree as it now stands, targets released since then stop showing, and animations set since then start now.
    /// </summary>
    public Result Commit() => With(device =>
    {
        device.Commit();
        return Result.Ok;
    });

    /// <summary>Waits until the composition engine has processed the previous commit; the in-memory engine processes each commit within <see cref="Commit"/>.</summary>
    public Result WaitForCommitCompletion() => With(_ => Result.Ok);
}

/// <summary>The device's state: its rendering device, targets, the commit count and the changes awaiting a commit.</summary>
internal sealed class CompositionDeviceObject : InMemoryObject
{
    private static readonly Type[] Implemented = [typeof(IDCompositionDevice)];
    protected override IReadOnlyCollection<Type> Interfaces => Implemented;

    public CompositionDeviceObject(D3D11DeviceObject? renderingDevice)
    {
        RenderingDevice = renderingDevice;
        renderingDevice?.AddRef();
    }

    public D3D11DeviceObject? RenderingDevice { get; }
    public List<TargetObject> Targets { get; } = [];
    private readonly List<nint> _releasedTargets = [];
    private readonly List<AnimatableValue> _animationsToStart = [];
    public int Commits { get; private set; }

    /// <summary>The surface being drawn on between its BeginDraw and EndDraw; a device draws one surface at a time.</summary>
    public SurfaceObject? Drawing { get; set; }

    /// <summary>A property value animated by a copy of <paramref name="animation"/>'s function, started by the next commit.</summary>
    public AnimatableValue AnimatedBy(IDCompositionAnimation animation)
    {
        var value = AnimatableValue.Of(NativeObjects.Of<AnimationObject>(animation).Curve());
        _animationsToStart.Add(value);
        return value;
    }

    public void TargetReleased(TargetObject target)
    {
        Targets.Remove(target);
        _releasedTargets.Add(target.Pointer);
    }

    public void Commit()
    {
        Commits++;
        var now = Stopwatch.GetTimestamp();
        foreach (var value in _animationsToStart) value.Start(Commits, now);
        _animationsToStart.Clear();
        ComposedScreen.Publish(Pointer, Commits, Targets.Select(it => it.Compose(Commits, now)).ToList(), _releasedTargets);
        _releasedTargets.Clear();
    }

    /// <summary>A device goes away with its last object; nothing it composed shows any more.</summary>
    protected override void OnDestroyed()
    {
        ComposedScreen.Withdraw(Pointer);
        RenderingDevice?.Release();
    }
}

/// <summary>A DirectComposition object created by, and holding a reference to, a device.</summary>
internal abstract class DeviceChildObject : InMemoryObject
{
    protected DeviceChildObject(CompositionDeviceObject device)
    {
        Device = device;
        device.AddRef();
    }

    public CompositionDeviceObject Device { get; }

    protected override void OnDestroyed() => Device.Release();
}

/// <summary>The DirectComposition error codes the stand-in returns.</summary>
internal static class DCompositionErrors
{
    public static readonly Result WindowAlreadyComposed = new(unchecked((int)0x88980800));
    public static readonly Result SurfaceBeingRendered = new(unchecked((int)0x88980801));
    public static readonly Result SurfaceNotBeingRendered = new(unchecked((int)0x88980802));
}
