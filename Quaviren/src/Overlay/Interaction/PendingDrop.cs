/*
 * Pairs a drop outcome with the action that commits it.
 */
using SysAction = System.Action;

namespace Quaviren.Overlay.Interaction;

public readonly record struct PendingDrop(
    DropOutcome Outcome,
    SysAction Commit)
{
    /// <summary>
    /// Invoking Commit here does nothing.
    /// </summary>
    public static readonly PendingDrop Nothing = new(DropOutcome.None, () => { });
}
