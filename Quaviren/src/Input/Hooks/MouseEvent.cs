/*
 * Immutable value pairing a MouseAction with its ScreenPoint position, compared by value.
 */
using Quaviren.Geometry.VirtualScreenSpace;

namespace Quaviren.Input.Hooks;

internal readonly record struct MouseEvent(
    MouseAction Action,
    ScreenPoint Position
);
