using SharpGen.Runtime;
using Vortice.DirectComposition;

namespace VorticeEX.DirectCompositionEX;

/// <summary>
/// Extensions addressing an <see cref="IDCompositionMatrixTransform"/>'s elements by <see cref="MatrixCell"/>. The 3×2
/// matrix has rows 0–2 and columns 0–1; row 2 is the translation. Each throws the DirectComposition error (a
/// <see cref="SharpGenException"/>) for a cell outside the matrix.
/// </summary>
public static class IDCompositionMatrixTransformEX
{
    /// <summary>Sets the element at <paramref name="cell"/> to <paramref name="value"/>.</summary>
    public static void SetMatrixElement(this IDCompositionMatrixTransform transform, MatrixCell cell, float value) =>
        transform.SetMatrixElement(cell.Row, cell.Column, value).CheckError();

    /// <summary>Animates the element at <paramref name="cell"/> by <paramref name="animation"/>, from the next commit.</summary>
    public static void SetMatrixElement(this IDCompositionMatrixTransform transform, MatrixCell cell, IDCompositionAnimation animation) =>
        transform.SetMatrixElement(cell.Row, cell.Column, animation).CheckError();
}
