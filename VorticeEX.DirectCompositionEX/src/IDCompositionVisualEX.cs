using SharpGen.Runtime;
using Vortice.DirectComposition;

namespace VorticeEX.DirectCompositionEX;

/// <summary>
/// Extensions on <see cref="IDCompositionVisual"/> that say where a child goes in its parent's z-order, and that set a
/// visual's opacity through its <see cref="IDCompositionVisual3"/> interface. Each throws the DirectComposition error
/// (a <see cref="SharpGenException"/>) when the call fails, for example when the child already has a parent.
/// </summary>
public static class IDCompositionVisualEX
{
    /// <summary>Adds <paramref name="child"/> beneath every other child of <paramref name="parent"/>.</summary>
    public static void AddBottomVisual(this IDCompositionVisual parent, IDCompositionVisual child) =>
        // DirectComposition reads "insert above, no reference" as "below every sibling".
        parent.AddVisual(child, insertAbove: true, referenceVisual: null).CheckError();

    /// <summary>Adds <paramref name="child"/> above every other child of <paramref name="parent"/>.</summary>
    public static void AddTopVisual(this IDCompositionVisual parent, IDCompositionVisual child) =>
        // And "insert below, no reference" as "above every sibling".
        parent.AddVisual(child, insertAbove: false, referenceVisual: null).CheckError();

    /// <summary>Adds <paramref name="child"/> just above <paramref name="reference"/>, a child of <paramref name="parent"/>.</summary>
    public static void AddVisualAbove(this IDCompositionVisual parent, IDCompositionVisual child, IDCompositionVisual reference) =>
        parent.AddVisual(child, insertAbove: true, referenceVisual: reference).CheckError();

    /// <summary>Adds <paramref name="child"/> just below <paramref name="reference"/>, a child of <paramref name="parent"/>.</summary>
    public static void AddVisualBelow(this IDCompositionVisual parent, IDCompositionVisual child, IDCompositionVisual reference) =>
        parent.AddVisual(child, insertAbove: false, referenceVisual: reference).CheckError();

    /// <summary>Sets the opacity of <paramref name="visual"/> and its subtree: 1 opaque, 0 invisible.</summary>
    public static void SetOpacity(this IDCompositionVisual visual, float opacity)
    {
        using var visual3 = visual.QueryInterface<IDCompositionVisual3>();
        visual3.SetOpacity(opacity).CheckError();
    }

    /// <summary>Animates the opacity of <paramref name="visual"/> by <paramref name="opacity"/>, from the next commit.</summary>
    public static void SetOpacity(this IDCompositionVisual visual, IDCompositionAnimation opacity)
    {
        using var visual3 = visual.QueryInterface<IDCompositionVisual3>();
        visual3.SetOpacity(opacity).CheckError();
    }
}
