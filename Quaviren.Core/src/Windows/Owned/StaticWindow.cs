namespace Quaviren.Core.Windows.Owned
{
    /// <summary>
    /// A plain owned window — a label, a surface, anything with no input behavior. It adds
    /// nothing over <see cref="OwnedWindow"/>; it exists so "create label, add to container"
    /// reads as one obvious construction.
    /// Construct only through a factory.
    /// </summary>
    public class StaticWindow : OwnedWindow
    {
        protected internal StaticWindow(WindowsShellFacade.WindowHandles.OwnedWindowHandle handle) : base(handle)
        {
        }
    }
}
