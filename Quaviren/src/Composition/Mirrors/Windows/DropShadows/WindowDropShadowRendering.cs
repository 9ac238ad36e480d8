namespace Quaviren.Composition.Mirrors.Windows.DropShadows
{
    /// <summary>
    /// Whether a window mirror is drawn with its drop shadow.
    /// </summary>
    internal enum WindowDropShadowRendering
    {
        // A window with its drop shadow switched off
        None,

        // The window with its measured drop shadow
        Measured,
    }
}
