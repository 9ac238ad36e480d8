/*
 * Pairs the arrivals a drop produces at its target and source with a deferred move action, plus
 * empty defaults.
 */
using System;

namespace Quaviren.Overlay.Interaction.MouseBased.DragActions;

public readonly record struct DropOutcome(DropArrivals Target, DropArrivals Source)
{
	public static readonly DropOutcome None = new(DropArrivals.None, DropArrivals.None);
}

public readonly record struct PendingDrop(DropOutcome Outcome, Action Move)
{
	/// <summary>
	/// The static lambda does nothing when invoked.
	/// </summary>
	public static readonly PendingDrop Nothing = new(DropOutcome.None, static () => { });
}
