using Quaviren.WindowsShellFacade.Windows.Universal;

namespace Quaviren.Core.Windows.Owned;

/// <summary>
/// A window this process created itself, which the registry never manages. Its chrome operations
/// are in <see cref="WindowChromeOperations"/>; <see cref="OwnedWindowConversion.AsWindow"/> gives
/// the registry's positionable view of it.
/// </summary>
public interface IOwnedWindow : IWindow;
