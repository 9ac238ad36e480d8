/*
 * Four phases of the overlay: hidden, opening, open and closing.
 */
namespace Quaviren.Overlay;

internal enum OverlayPhase
{
    Hidden,
    Opening,
    Open,
    Closing,
}
