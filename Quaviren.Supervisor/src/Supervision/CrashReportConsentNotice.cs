/*
 * Shows a topmost dialog that asks whether to send a report about a worker crash, with optional
 * fields for a comment and a contact email. Show returns at once, and the button handlers do the
 * rest later. Send closes the dialog and passes the crash description and what the user typed to
 * error reporting. Don't send, or closing the window, sends nothing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Quaviren.Telemetry.ErrorReporting;

namespace Quaviren.Supervisor.Supervision;

internal static class CrashReportConsentNotice
{
    public static void Show(string crashDescription)
    {
        Window? window = null;
        var message = new TextBlock
        {
            Text = "Quaviren's worker crashed. If you agree, Quaviren sends a crash report — its diagnostic log plus anything you write below — so the bug can be fixed. Nothing is sent if you choose Don't send.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16),
        };
        var comment = new TextBox
        {
            PlaceholderText = "What were you doing when this happened? (optional)",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 64,
            Margin = new Thickness(0, 0, 0, 8),
        };
        var contactEmail = new TextBox
        {
            PlaceholderText = "Email, if we may contact you about it (optional)",
            Margin = new Thickness(0, 0, 0, 16),
        };
        var dontSend = new Button { Content = "Don't send", MinWidth = 80, Padding = new Thickness(12, 4, 12, 4) };
        var send = new Button { Content = "Send crash report", MinWidth = 80, Padding = new Thickness(12, 4, 12, 4) };
        // The accent class sets Send apart as the main button.
        send.Classes.Add("accent");
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Children = { dontSend, send },
        };

        // The width is fixed and only the height follows the content, so the message wraps at 460
        // and the window grows downward.
        window = new Window
        {
            Title = "Quaviren — Crash report",
            Width = 460,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            CanResize = false,
            Topmost = true,
            ShowInTaskbar = true,
            Content = new StackPanel
            {
                Margin = new Thickness(20),
                Children = { message, comment, contactEmail, buttons },
            },
        };

        send.Click += (_, _) =>
        {
            // The window closes first, and the two text boxes are read after that, so the report
            // carries whatever was typed at the moment of the click.
            window.Close();
            ErrorReporting.SendConsentedWorkerCrashReport(crashDescription, UserFeedback.IfWritten(comment.Text, contactEmail.Text));
        };
        dontSend.Click += (_, _) => window.Close();

        // Show, not ShowDialog, so the caller is not blocked while the user decides.
        window.Show();
    }
}
