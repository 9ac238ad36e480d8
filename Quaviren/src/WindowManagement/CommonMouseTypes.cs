/*
 * Two immutable record structs, each pairing a managed window with the screen point or rectangles
 * recorded for it.
 */
using Quaviren.Core.Windows.Registry.Managed;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;

namespace Quaviren.WindowManagement;

/// <summary>
/// Equality compares the window and origin member by member.
/// </summary>
internal readonly record struct LeftPress(ManagedWindow Window, ScreenPoint Origin);
internal readonly record struct SnapPicker(ManagedWindow Window, ScreenRect Rect, ScreenRect CentreRegion);
