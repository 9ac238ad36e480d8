namespace Quaviren.WindowManagement;

/// <summary>A modifier the shortcut chord carries.</summary>
internal enum ChordModifier
{
    /// <summary>
    /// Modifiers combine in a chord.
    /// </summary>
    Control, Alt, Windows
}
