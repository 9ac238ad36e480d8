/*
 * Shows modal FluentAvalonia content dialogs titled "Quaviren" over an owner window. ShowMessage
 * gives a notice with one OK button, and Confirm asks a two-way question.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using FluentAvalonia.UI.Controls;

namespace Quaviren.Supervisor.SettingsEditor;

internal static class MessageDialogs
{
    public static Task ShowMessage(Window owner, string message) =>
        new FAContentDialog { Title = "Quaviren", Content = message, CloseButtonText = "OK", DefaultButton = FAContentDialogButton.Close }
            .ShowAsync(owner);

    /// <summary>
    /// Returns true only when the accept button ends the dialog; the decline button or any other
    /// close gives false. Accept is the default button.
    /// </summary>
    public static async Task<bool> Confirm(Window owner, string message, string accept, string decline) =>
        await new FAContentDialog
        {
            Title = "Quaviren", Content = message,
            PrimaryButtonText = accept, CloseButtonText = decline,
            DefaultButton = FAContentDialogButton.Primary,
        }.ShowAsync(owner) == FAContentDialogResult.Primary;
}
