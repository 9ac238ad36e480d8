/*
 * Previews listed by grid index, the index where the focus ring starts, and calls that show or
 * hide focus and a search query.
 */
namespace Quaviren.Overlay.Interaction.KeyboardBased;

using System.Collections.Generic;

internal interface IKeyboardNavigableGrid
{
    IReadOnlyList<DesktopMonitorListPreview> PreviewsByGridIndex { get; }
    int FocusRingStartIndex { get; }
    void ShowFocus(DesktopMonitorListPreview preview);
    void HideFocus();
    void ShowSearch(string query);
    void HideSearch();
}
