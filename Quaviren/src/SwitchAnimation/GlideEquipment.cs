/*
 * Bundles the desktop grid, screen geometry, hotkeys, mirror cache, slide scene, carried-window
 * mirror, settings, composition device and wallpaper layer into one value with init-only
 * properties.
 */
using Quaviren.Composition.Mirrors.Desktops;
using Quaviren.Desktops.Backgrounds.Wallpapers.LiveWallpapers;
using Quaviren.Desktops.Grid;
using Quaviren.Input.Hotkeys;
using Quaviren.Settings;
using Quaviren.SwitchAnimation.Composition;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using VorticeEX.DirectCompositionEX;
namespace Quaviren.SwitchAnimation;

/// <summary>
/// As a record it adds no members of its own, and two instances are equal when all nine properties
/// are equal under each type's Equals.
/// </summary>
internal sealed record GlideEquipment(
	DesktopGrid Desktops,
	VirtualScreen VirtualScreen,
	GlobalHotkeys GlobalHotkeys,
	DesktopMonitorMirrorCache MirrorCache,
	SlideScene Scene,
	CarriedWindowMirror CarriedWindowMirror,
	AppSettings Settings,
	CompositionDevice CompositionDevice,
	WallpaperLayer WallpaperLayer
)
{
}
