/*
 * Wraps a Guid as a desktop identifier, where the empty Guid means unassigned.
 */
using System;

namespace Quaviren.Desktops;

public readonly record struct DesktopId(Guid Value)
{
    public bool IsAssigned => Value != Guid.Empty;

    public static readonly DesktopId None = new(Guid.Empty);
}
