using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using TimeSpan = System.TimeSpan;

namespace Quaviren.AvaloniaEX.ControlsEX;

/// <summary>
/// One step up from <c>Quaviren.WindowsShellFacade.Dialogs.Notifications.MessageBox</c>: a native
/// window carrying a message and its buttons, for announcements.
/// <para>
/// The window is not modal and takes no ownership claim: the page stays interactive while the notice is
/// up.
/// </para>
/// <para>
/// Each flavour has its own lifetime:
/// <list type="bullet">
/// <item><see cref="Show"/> waits for the button.</item>
/// <item><see cref="Ask"/> offers a primary action beside a button that only closes the notice.</item>
/// <item><see cref="ShowTransient"/> goes by itself after a few seconds.</item>
/// </list>
/// </para>
/// </summary>
internal static class Notice
{
    /// <summary>
    /// Show a single-button notification until dismissed.
    /// </summary>
    public static Window Show(string title, string message)
    {
        var ok = new Button
        {
            Content = "OK",
            MinWidth = 80,
            Padding = new Thickness(12, 4),
            HorizontalAlignment = HorizontalAlignment.Right,
        };

        // Declared before Build so the Click handlers can capture it; it is always assigned before
        // any click can run.
        Window? window = null;

        window = Build(title, Message(message), ok);

        // Closing is the only thing OK does; the notice stays up until this is clicked or the
        // window is closed.
        ok.Click += (_, _) => window.Close();

        window.Show();
        return window;
    }

    /// <summary>
    /// Show a notification with a Later button (default) and a caller-supplied primary action.
    /// </summary>
    public static Window Ask(string title, string message, string primaryLabel, Action onPrimary) =>
        Ask(title, message, primaryLabel, "Later", onPrimary);

    /// <summary>
    /// Show a notification with a choice-specific secondary label and a caller-supplied primary action.
    /// </summary>
    public static Window Ask(string title, string message, string primaryLabel, string secondaryLabel,
                             Action onPrimary)
    {
        var later = new Button
        {
            Content = secondaryLabel,
            MinWidth = 80,
            Padding = new Thickness(12, 4)
        };

        var confirm = new Button
        {
            Content = primaryLabel,
            MinWidth = 80,
            Padding = new Thickness(12, 4),
            Classes = { "accent" }
        };

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Children = { later, confirm }
        };

        Window? window = null;

        window = Build(title, Message(message), buttons);

        // Close comes before the action, so a second notice or window opened by onPrimary is not
        // stacked beneath this one; if onPrimary throws, the notice is already gone.
        confirm.Click += (_, _) =>
        {
            window.Close();
            onPrimary();
        };

        // The secondary button only closes; onPrimary never runs when the notice is dismissed this
        // way or through the title bar.
        later.Click += (_, _) => window.Close();

        window.Show();
        return window;
    }

    /// <summary>
    /// Show a transient informational toast without buttons — closes itself after 5 seconds.
    /// </summary>
    public static Window ShowTransient(string title, string message)
    {
        var window = Build(title, Message(message));

        window.Show();

        // The timer starts after Show, so the five seconds count from when the notice appears.
        var dismiss = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        dismiss.Tick += (_, _) =>
        {
            // Stopped before closing so the tick fires once; the window can still be closed
            // earlier by hand, and a later Close on it then has no further effect here.
            dismiss.Stop();
            window.Close();
        };
        dismiss.Start();

        return window;
    }

    /// <summary>
    /// The message, wrapped so a long one does not widen the window past the screen it is on.
    /// </summary>
    private static TextBlock Message(string text) => new()
    {
        Text = text,
        Margin = new Thickness(0, 0, 0, 16),
        TextWrapping = global::Avalonia.Media.TextWrapping.Wrap
    };

    /// <summary>
    /// Null entries are passed straight to Children.Add; each item becomes one row, top to bottom.
    /// </summary>
    private static Window Build(string title, params Control?[] content)
    {
        var stack = new StackPanel { Margin = new Thickness(20) };
        foreach (var control in content)
        {
            stack.Children.Add(control);
        }

        // Width is fixed at 460 while the height follows the content, so wrapped text grows the
        // window downward; Topmost keeps it above the page, which stays usable.
        return new Window
        {
            Title = title,
            Width = 460,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            CanResize = false,
            Topmost = true,
            ShowInTaskbar = true,
            Content = stack
        };
    }
}
