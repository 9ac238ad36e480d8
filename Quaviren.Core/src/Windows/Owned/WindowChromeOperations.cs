/*
 * Extension methods that let any owned window reach chrome operations such as cloaking,
 * tool-window and click-through styling, keyboard focus and the not-full-screen declaration, each
 * forwarding unchanged to the same-named operation on its handle.
 */
using Quaviren.WindowsShellFacade.WindowHandles;

namespace Quaviren.Core.Windows.Owned;

public static class WindowChromeOperations
{
    public static void Cloak(this IOwnedWindow @this) => @this.Handle.Cloak();

    public static void Uncloak(this IOwnedWindow @this) => @this.Handle.Uncloak();

    public static void MakeToolWindow(this IOwnedWindow @this) => @this.Handle.MakeToolWindow();

    public static void MakeClickThroughHud(this IOwnedWindow @this) => @this.Handle.MakeClickThroughHud();

    public static void ClaimKeyboardFocus(this IOwnedWindow @this) => @this.Handle.ClaimKeyboardFocus();

    public static void DeclareNotAFullScreenApp(this IOwnedWindow @this) => @this.Handle.DeclareNotAFullScreenApp();
}
