namespace Quaviren.WindowsShellFacade.Windows.Universal.Positionable;

/// <summary>
/// A window the caller may move, restack and bring to the foreground; the operations are the
/// extensions in <see cref="WindowPlacementOperations"/> and <see cref="WindowForegroundOperations"/>.
/// </summary>
public interface IPositionableWindow : IWindow;
