namespace Quaviren.Core.Windows.Registry
{
    /// <summary>
    /// Shell-internal mutation side of <see cref="IRegistryWindow"/>: setting its Z-order
    /// position.
    /// </summary>
    internal interface IMutableRegistryWindow : IRegistryWindow
    {
        internal void SetZIndex(int index);
    }
}
