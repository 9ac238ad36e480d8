using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Quaviren.AvaloniaEX.ControlsEX;
using Quaviren.Licensing;
using Quaviren.Licensing.FreeTrial;
using Quaviren.Licensing.MachineIdentity;
using Quaviren.Licensing.PaidLicense;
using Quaviren.Licensing.Polar;

namespace Quaviren.Supervisor.Licensing;

/// <summary>
/// The license-status window: the entitlement and expiry status plus the license
/// manage panel. The status is recomputed when the window opens and whenever a
/// license is activated or deactivated from the panel.
/// </summary>
public partial class LicenseWindow : QuavirenAvaloniaWindow
{
    private readonly PolarLicenseGateway _gateway;
    private readonly EntitlementEvaluator _evaluator;

    public LicenseWindow(Entitlement initialStatus)
        : this(initialStatus, MachineGuid.OfThisMachine(), PolarLicenseGateway.For(PolarEnvironment.Active))
    {
    }

    private LicenseWindow(Entitlement initialStatus, MachineGuid guid, PolarLicenseGateway gateway)
        : this(initialStatus, gateway, MachineLicense.On(guid, gateway), MachineTrial.On(guid))
    {
    }

    /// <summary>The window over the given licence server, licence and trial (the production ones above).</summary>
    internal LicenseWindow(Entitlement initialStatus, PolarLicenseGateway gateway, MachineLicense license, MachineTrial trial)
    {
        InitializeComponent();

        _gateway = gateway;
        _evaluator = new EntitlementEvaluator(trial, license);

        LicenseView.Manage(license);
        LicenseView.Activated += RefreshStatus;
        LicenseView.Deactivated += RefreshStatus;

        // Sets the panel state from the caller's status; the refresh below replaces the text at
        // once, but this state holds until evaluation ends.
        ShowEntitlement(initialStatus);

        CloseButton.Click += (_, _) => Close();
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        };
        // This window owns the gateway and releases it on close.
        Closed += (_, _) => _gateway.Dispose();

        RefreshStatus();
    }

    [Obsolete("For the XAML designer/previewer only")]
    public LicenseWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Async void because it handles Activated and Deactivated; the await resumes on the UI thread,
    /// so controls are set afterwards.
    /// </summary>
    private async void RefreshStatus()
    {
        StatusText.Text = "Checking your license…";
        ShowEntitlement(await _evaluator.EvaluateAsOf(DateTime.UtcNow));
    }

    private void ShowEntitlement(Entitlement entitlement)
    {
        StatusText.Text = EntitlementWording.LicenseWindowStatusLine(entitlement);
        // Only MayRunLicensed marks the panel licensed; every other entitlement leaves it
        // unlicensed.
        LicenseView.ReflectLicensed(entitlement is Entitlement.MayRunLicensed);
    }
}
