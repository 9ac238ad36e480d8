using System.Collections.Generic;
using Quaviren.Core.Windows.Registry.Managed;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;

namespace Quaviren.Overlay.Interaction.MouseBased.DragActions;

/// <summary>
/// The windows that just arrived on a desktop by way of a drag, and
/// how far the settle had to move them to land them.
/// </summary>
/// <param name="Windows">The arrived windows.</param>
/// <param name="SettleDisplacement">How far the windows moved to land.</param>
public readonly record struct DropArrivals(
    IReadOnlyList<ManagedWindow> Windows,
    ScreenOffset SettleDisplacement)
{
    /// <summary>An arrival of nothing at all.</summary>
    public static readonly DropArrivals None =
        new([], default);

    /// <summary>Gets the number of windows that arrived.</summary>
    public int Count => Windows.Count;
}
