namespace Quaviren.WindowsShellFacade.WindowHandles;

/// <summary>
/// What the foreground thread's message queue believes about its own window manager state, which has
/// nothing to do with whether a given window is moving, active or focused.
/// </summary>
/// <param name="ActiveWindow">the active window of the thread (focus window if there's no active window)</param>
/// <param name="FocusWindow">the keyboard focus window of the thread</param>
/// <param name="InMenuMode"><c>GUI_INMENUMODE | GUI_POPUPMENUMODE | GUI_SYSTEMMENUMODE</c></param>
/// <param name="InMoveSizeLoop"><c>GUI_INMOVESIZE</c> — an internal modal move/size loop is running.</param>
public readonly record struct ForegroundThreadGuiState(
    WindowHandle? ActiveWindow, WindowHandle? FocusWindow,
    bool InMenuMode, bool InMoveSizeLoop);
