/*
 * Pairs a mouse action with the screen point it occurred at, as one immutable value compared field
 * by field.
 */
namespace Quaviren.WindowsSubstrate.Abstractions.Input;

using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;

public readonly record struct MouseEvent(MouseAction Action, ScreenPoint Position);
