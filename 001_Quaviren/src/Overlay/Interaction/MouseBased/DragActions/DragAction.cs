using System;

using Compze.Utilities.Monads;

using Quaviren.Attachments.WindowsImaging;
using Quaviren.Foundation;
using Quaviren.Geometry;
using Quaviren.Geometry.Gizmo;
using Quaviren.Geometry.Gizmo.DragStrategies;
using Quaviren.Overlay.Dependencies;
using Quaviren.Overlay.Interaction.MouseBased.DropTargeting;
using Quaviren.Overlay.Interaction.MouseBased.PointerSource;
using Quaviren.Overlay.Interaction.MouseBased.RenderingProxying;
using Quaviren.Overlay.Interaction.MouseBased.Targeting.Plans;
using Quaviren.UndocumentedDependencies.Dwm;

namespace Quaviren.Overlay.Interaction.MouseBased.DragActions;

/// <summary>
/// Record struct equality compares both fields, so an outcome can be tested against None by value.
/// </summary>
public readonly record struct DropOutcome(DropArrivals Target, DropArrivals Source)
{
	public static readonly DropOutcome None = new(DropArrivals.None, DropArrivals.None);
}

public readonly record struct PendingDrop(DropOutcome Outcome, Action Move)
{
	/// <summary>
	/// Move is a static no-op lambda, so callers can invoke it without a null check.
	/// </summary>
	public static readonly PendingDrop Nothing = new(DropOutcome.None, static () => { });
}
