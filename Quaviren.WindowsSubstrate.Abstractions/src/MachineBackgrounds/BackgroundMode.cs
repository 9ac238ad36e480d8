/*
 * Kinds of machine desktop background the wallpaper can be in.
 */
namespace Quaviren.WindowsSubstrate.Abstractions.MachineBackgrounds;

public enum BackgroundMode
{
    Picture,
    SolidColour,
    Slideshow,
    Spotlight
}
