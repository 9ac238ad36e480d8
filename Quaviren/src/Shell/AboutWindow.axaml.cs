using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Quaviren.Updating;
using Quaviren.Windowing;
using Vanara.PInvoke;

namespace Quaviren.Shell;

/// <summary>
/// Owned modal. Surfaces name, version, copyright, and an explicit "Check for updates" button.
/// Hitting Escape closes the window. The check-for-updates affordance only appears when the
/// updater is wired up.
/// </summary>
[SuppressMessage("Minor Code Smell", "S3903:Types should be defined in named namespaces")]
public partial class AboutWindow : Window, IOwnedWindow
{
    /// <summary>
    /// Null when there is no updater; the update panel then stays hidden and the check handler is
    /// never attached.
    /// </summary>
    private readonly Func<Task<PendingUpdate?>>? _checkForUpdates;

    /// <inheritdoc />
    public HWND Handle => new(TryGetPlatformHandle()!.Handle);

    /// <summary>For the XAML designer/previewer only.</summary>
    [Obsolete("For the XAML designer/previewer only")]
    public AboutWindow() => InitializeComponent();

    private void ShowUpdateCheckIfAvailable()
    {
        if (_checkForUpdates is null)
        {
            return;
        }

        UpdatePanel.IsVisible = true;
        CheckButton.Click += CheckForUpdates;
    }

    private async void CheckForUpdates(object? sender, RoutedEventArgs e)
    {
        // Disabled while the check is awaited so repeated clicks cannot start overlapping checks.
        CheckButton.IsEnabled = false;
        CheckStatus.Text = "Checking…";
        // The null-forgiving operator holds because this handler is attached only after the null
        // check in ShowUpdateCheckIfAvailable.
        PendingUpdate? pending = await _checkForUpdates!();
        // A null result means no newer release is pending.
        CheckStatus.Text = pending is null
            ? "No updates available."
            : $"Quaviren {pending.Version} is ready to install.";
        CheckButton.IsEnabled = true;
    }

    /// <inheritdoc />
    public void BringToFront()
    {
        WindowForegroundOperations.BringToForeground(this);
        Activate();
    }

    private void OnCloseClicked(object? sender, RoutedEventArgs e) => Close();

    private void OnKey(object? sender, KeyEventArgs e)
    {
        if (e.Key is Key.Escape)
        {
            Close();
        }
    }
}
