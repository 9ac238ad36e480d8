/*
 * Pairs a window's standard and extended Win32 style flags in one immutable value.
 */
namespace Quaviren.WindowsSubstrate.Abstractions.WindowSystem;

using Vanara.PInvoke;

public readonly record struct WindowStyles(User32.WindowStyles Standard, User32.WindowStylesEx Extended);
