namespace Quaviren.Foundation
{
    /// <summary>
    /// Modifier mask for a shortcut.
    /// </summary>
    public readonly record struct ModifierSet(bool Ctrl = false, bool Alt = false, bool Shift = false, bool Win = false)
    {
        /// <summary>
        /// False for default(ModifierSet), since every flag starts false.
        /// </summary>
        public bool Any => Ctrl || Alt || Shift || Win;
    }
}
