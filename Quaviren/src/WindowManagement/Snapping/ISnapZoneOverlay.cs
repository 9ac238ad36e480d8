namespace Quaviren.WindowManagement.Snapping;

using System;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;

/// <summary>
/// One window's grid of snap zones, shown over the window being moved.
/// </summary>
internal interface ISnapZoneOverlay : IDisposable
{
    /// <summary>Shows the grid over the window's rectangle, with the hovered cell if the pointer is on one.</summary>
    void ShowOver(ScreenRect windowRect, bool targetWindowIsMaximized, SnapMapCell? hovered);

    /// <summary>Hides the overlay.</summary>
    void Hide();
}

internal interface ISnapZoneOverlayFactory
{
    /// <summary>
    /// Each overlay is tied to the snap map it was made for.
    /// </summary>
    ISnapZoneOverlay Create(SnapMap map);
}
