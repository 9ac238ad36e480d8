using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Quaviren.AvaloniaEX.ControlsEX;
using Quaviren.Updating;

namespace Quaviren.Supervisor.About;

public partial class AboutWindow : QuavirenAvaloniaWindow
{
    private readonly Func<Task<PendingUpdate?>>? _checkForUpdates;

    public AboutWindow(
        Func<Task<PendingUpdate?>>? checkForUpdates,
        string licenseStatus,
        Action onManageLicense)
    {
        InitializeComponent();
        _checkForUpdates = checkForUpdates;

        // Populate identity.
        ProductName.Text = QuavirenAboutInformation.Name;
        TaglineText.Text = QuavirenAboutInformation.Tagline;
        VersionText.Text = $"Version {QuavirenAboutInformation.Version}";
        CopyrightText.Text = QuavirenAboutInformation.Copyright;
        LicenseStatusText.Text = licenseStatus;

        // Wire events.
        ManageLicenseButton.Click += (_, _) => onManageLicense();
        CloseButton.Click += (_, _) => Close();
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };

        ShowUpdateCheckIfAvailable();
    }

    /// <summary>For the XAML designer/previewer only</summary>
    [Obsolete("For the XAML designer/previewer only")]
    public AboutWindow()
    {
        // Leaves the update delegate null, so the update panel stays hidden and the text fields
        // are not filled.
        InitializeComponent();
    }

    private void ShowUpdateCheckIfAvailable()
    {
        // A null delegate leaves the panel hidden and the button unwired, so CheckForUpdates can
        // only run when the delegate exists.
        if (_checkForUpdates == null) return;

        UpdatePanel.IsVisible = true;
        CheckButton.Click += CheckForUpdates;
    }

    private async void CheckForUpdates(object? sender, RoutedEventArgs e)
    {
        // The button is disabled so a second check cannot start while one is being awaited.
        CheckButton.IsEnabled = false;
        CheckStatus.Text = "Checking…";

        var update = await _checkForUpdates!();

        CheckStatus.Text = update is not null
            ? $"Quaviren {update.Version} is ready to install."
            : "No updates available.";

        CheckButton.IsEnabled = true;
    }
}
