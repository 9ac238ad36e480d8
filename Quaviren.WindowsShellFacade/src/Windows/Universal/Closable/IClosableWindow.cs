namespace Quaviren.WindowsShellFacade.Windows.Universal.Closable;

/// <summary>
/// A window the caller may ask to close, through <see cref="ClosableWindowOperations"/>.
/// </summary>
public interface IClosableWindow : IWindow;
