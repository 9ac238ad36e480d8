namespace VorticeEX.DirectCompositionEX;

#nullable disable

/// <summary>
/// The <see cref="MatrixCell"/> struct represnets a cell in a matrix.
/// </summary>
/// <param name="Row">The row of the cell.</param>
/// <param name="Column">The column of the cell.</param>
public readonly record struct MatrixCell(int Row, int Column);
