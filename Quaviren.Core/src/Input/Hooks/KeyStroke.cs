using Quaviren.Foundation;

namespace Quaviren.Core.Input.Hooks;

/// <summary>
/// One observed keyboard event, normalized for consumers.
/// </summary>
public readonly record struct KeyStroke(
    int VirtualKey,
    ModifierSet Modifiers,
    bool IsPress,
    bool IsInjected);
