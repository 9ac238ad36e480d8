namespace Quaviren.Overlay;

using System;

/// <summary>
/// The overlay as the controller sees it
/// </summary>
/// <remarks>
/// The controller orders the window and shows it, and the grid is where a drop and a preview live. What the window is built from does not matter to the controller, which is why
/// this is an interface.
/// </remarks>
internal interface IOverlayWindow
{
    void Show();
    /// <summary>
    /// The callback runs once the overlay is open.
    /// </summary>
    void Reveal(bool animated, Action onOpened);
    void Conceal();
    /// <summary>
    /// Holds the previews and accepts drops.
    /// </summary>
    OverlayGrid? Grid { get; }

    /// <summary>
    /// Makes the overlay topmost and claims the foreground and the keyboard focus
    /// </summary>
    void ClaimTopmostForegroundAndKeyboardFocus();
    /// <summary>
    /// Ends the window for good, unlike Conceal.
    /// </summary>
    void Close();
}

internal interface IOverlayWindowFactory
{
    /// <summary>
    /// One window per controller.
    /// </summary>
    IOverlayWindow Create(OverlayController controller);
}
