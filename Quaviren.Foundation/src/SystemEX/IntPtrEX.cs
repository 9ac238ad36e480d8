/*
 * Casts a raw pointer to a Vanara window handle, as an extension.
 */
using System;
using JetBrains.Annotations;
using Vanara.PInvoke;

namespace Quaviren.Foundation.SystemEX;

[PublicAPI]
public static class IntPtrEX
{
    public static HWND AsHwnd(this IntPtr @this) => (HWND)@this;
}
