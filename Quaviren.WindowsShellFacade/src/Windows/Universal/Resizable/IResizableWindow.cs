namespace Quaviren.WindowsShellFacade.Windows.Universal.Resizable;

/// <summary>
/// A window the caller may minimize, maximize, restore and resize; the operations are the
/// extensions in <see cref="ResizableWindowOperations"/>.
/// </summary>
public interface IResizableWindow : IWindow;
