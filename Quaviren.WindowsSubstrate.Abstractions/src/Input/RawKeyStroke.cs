/*
 * Holds one key stroke: its virtual-key code, whether it is a press, and whether it is marked as
 * injected.
 */
namespace Quaviren.WindowsSubstrate.Abstractions.Input;

public readonly record struct RawKeyStroke(int VirtualKey, bool IsPress, bool IsInjected);
