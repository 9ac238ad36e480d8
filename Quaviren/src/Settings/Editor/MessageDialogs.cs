/*
 * Shows modal FluentAvalonia dialogs titled "Quaviren" over an owner window: a plain notice and an
 * accept-or-decline question. ShowMessage hands back the dialog's task so callers can await
 * dismissal, while Confirm awaits the outcome and turns it into a Boolean.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using FluentAvalonia.UI.Controls;

namespace Quaviren.Settings.Editor;

internal static class MessageDialogs
{
    public static Task ShowMessage(Window owner,
                                    string message)
    {
        FAContentDialog dialog = new()
                                 {
                                     Title = "Quaviren",
                                     Content = message,
                                     CloseButtonText = "OK",
                                     DefaultButton = FAContentDialogButton.Close
                                 };

        // The task completes when the user closes the dialog.
        return dialog.ShowAsync(owner);
    }

    public static async Task<Boolean> Confirm(Window owner,
                                              String message,
                                              String accept,
                                              String decline)
    {
        // The accept button is the default, so confirming takes the least effort.
        FAContentDialog dialog = new()
                                 {
                                     Title = "Quaviren",
                                     Content = message,
                                     PrimaryButtonText = accept,
                                     CloseButtonText = decline,
                                     DefaultButton = FAContentDialogButton.Primary
                                 };

        FAContentDialogResult result = await dialog.ShowAsync(owner);

        // Only the accept button yields true; pressing decline or dismissing the dialog any other
        // way yields false.
        return result == FAContentDialogResult.Primary;
    }
}
