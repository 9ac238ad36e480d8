using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Quaviren.AvaloniaEX.ControlsEX;
using Quaviren.Licensing;
using Quaviren.Licensing.PaidLicense;

namespace Quaviren.Supervisor.Licensing;

/// <summary>
/// The window presented when the entitlement is blocked. It states the blocked
/// situation and holds the license manage panel. Activating a license continues the
/// start; closing the window without an activation declines it.
/// </summary>
public partial class LicensingWindow : QuavirenAvaloniaWindow
{
    private readonly Action _onActivated;
    private readonly Action _onDeclined;
    private bool _activated;

    public LicensingWindow(
        Entitlement.Blocked blocked,
        MachineLicense license,
        Action onActivated,
        Action onDeclined)
    {
        InitializeComponent();

        _onActivated = onActivated;
        _onDeclined = onDeclined;

        SituationText.Text = EntitlementWording.BlockedSituation(blocked);
        LicenseView.Manage(license);
        // A blocked entitlement is never licensed, so the panel starts unlicensed.
        LicenseView.ReflectLicensed(licensed: false);
        LicenseView.Activated += OnActivated;
        QuitButton.Click += (_, _) => Close();
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        };
        // Every close path, Quit, Escape or the window frame, declines unless an activation came
        // first.
        Closed += (_, _) =>
        {
            if (!_activated)
            {
                _onDeclined();
            }
        };
    }

    [Obsolete("For the XAML designer/previewer only")]
    public LicensingWindow()
    {
        InitializeComponent();
    }

    private void OnActivated()
    {
        // Set before the callback so that, if the callback closes this window, the Closed handler
        // does not also decline.
        _activated = true;
        _onActivated();
    }
}
