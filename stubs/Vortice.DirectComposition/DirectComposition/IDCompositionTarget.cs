// Stand-in for Vortice.DirectComposition.IDCompositionTarget (dcomp.dll's IDCompositionTarget): the member the tree
// calls — the root visual of what a window shows; the window stops showing it once the target is released and the
// device commits.
using SharpGen.Runtime;
using Vortice.InMemory;

namespace Vortice.DirectComposition;

/// <summary>A composition target bound to a window.</summary>
public class IDCompositionTarget : InMemoryComObject
{
    public IDCompositionTarget(nint nativePtr) : base(nativePtr) => Require<TargetObject>();

    /// <summary>
    /// Makes <paramref name="visual"/> the root of the window's visual tree, or clears it when null. E_INVALIDARG when
    /// the visual belongs to another device, has a parent, or is already another target's root.
    /// </summary>
    public Result SetRoot(IDCompositionVisual? visual) => NativeObjects.With<TargetObject, Result>(this, target =>
    {
        var root = visual is null ? null : NativeObjects.Of<VisualObject>(visual);
        if (root is not null && (root.Device != target.Device || root.Parent is not null || (root.RootOf is not null && root.RootOf != target)))
            return Result.InvalidArg;
        if (root == target.Root) return Result.Ok;
        root?.AddRef();
        target.ReleaseRoot();
        if (root is not null) root.RootOf = target;
        target.Root = root;
        return Result.Ok;
    });
}

/// <summary>A target's window, level and root.</summary>
internal sealed class TargetObject : DeviceChildObject
{
    private static readonly Type[] Implemented = [typeof(IDCompositionTarget)];
    private static readonly List<TargetObject> Live = [];
    protected override IReadOnlyCollection<Type> Interfaces => Implemented;

    public TargetObject(CompositionDeviceObject device, nint hwnd, bool topmost) : base(device)
    {
        Hwnd = hwnd;
        Topmost = topmost;
        device.Targets.Add(this);
        Live.Add(this);
    }

    public nint Hwnd { get; }
    public bool Topmost { get; }
    public VisualObject? Root;

    /// <summary>Whether a live target already composes <paramref name="hwnd"/> at that level.</summary>
    public static bool Composing(nint hwnd, bool topmost) => Live.Any(it => it.Hwnd == hwnd && it.Topmost == topmost);

    public void ReleaseRoot()
    {
        if (Root is null) return;
        Root.RootOf = null;
        Root.Release();
        Root = null;
    }

    public ComposedTarget Compose(int commit, long timestamp) => new(Pointer, Device.Pointer, Hwnd, Topmost, Root?.Compose(), commit, timestamp);

    protected override void OnDestroyed()
    {
        ReleaseRoot();
        Live.Remove(this);
        Device.TargetReleased(this);
        base.OnDestroyed();
    }
}
