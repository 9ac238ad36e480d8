/*
 * Reads top-level windows paired with their virtual desktop Guid, either all in z-order or one
 * window at a time.
 */
using System;
using System.Collections.Generic;
using Vanara.PInvoke;

namespace Quaviren.WindowsSubstrate.Abstractions.ApplicationViews;

public interface IApplicationViews
{
    IReadOnlyList<(HWND Window, Guid DesktopId)> ReadAllByZOrder();

    Guid? GetWindowDesktopId(HWND window);
}
