/*
 * Extension that closes a closable window by closing its underlying handle.
 */
namespace Quaviren.WindowsShellFacade.Windows.Universal.Closable;

public static class ClosableWindowOperations
{
    public static void Close(this IClosableWindow @this) => @this.Handle.Close();
}
