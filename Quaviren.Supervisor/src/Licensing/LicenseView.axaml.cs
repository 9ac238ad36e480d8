using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Quaviren.Licensing.PaidLicense;
using Quaviren.Licensing.Polar;
using Quaviren.Supervisor.Web;

namespace Quaviren.Supervisor.Licensing;

/// <summary>
/// The paid-license panel. It reports license status, takes a pasted key and
/// activates it, deactivates this machine, and links to buy a Quaviren license
/// and into Polar's customer portal, where a customer sees their license key(s)
/// and manages activations for all of their computers.
/// </summary>
/// <remarks>
/// The buttons are held until whichever activation or deactivation is running finishes.
/// </remarks>
public partial class LicenseView : UserControl
{
    /// <summary>Fires once a key activates, so the host can learn it's licensed.</summary>
    public event Action? Activated;

    /// <summary>Fires once this machine is deactivated, so the host can react to it.</summary>
    public event Action? Deactivated;

    /// <summary>
    /// Stays null until Manage is called, so Manage must run before either button can be clicked,
    /// or the handlers dereference null.
    /// </summary>
    private MachineLicense _license = null!;

    public LicenseView()
    {
        InitializeComponent();

        ActivateButton.Click += ActivateEnteredKey;
        DeactivateButton.Click += DeactivateThisMachine;
        BuyButton.Click += (_, _) => WebURIs.BuyLicense.OpenInDefaultBrowser();
        // PortalLink is a TextBlock, which has no Click event, so a pointer press opens the portal
        // instead.
        PortalLink.PointerPressed += (_, _) => WebURIs.CustomerPortal.OpenInDefaultBrowser();
    }

    /// <summary>Binds this view to the license it reports on and drives.</summary>
    public void Manage(MachineLicense license)
    {
        _license = license;
    }

    /// <summary>Shows the entry controls while unlicensed, the deactivate control once licensed.</summary>
    public void ReflectLicensed(bool licensed)
    {
        KeyEntry.IsVisible = !licensed;
        BuyButton.IsVisible = !licensed;
        DeactivateButton.IsVisible = licensed;
    }

    private async void ActivateEnteredKey(object? sender, RoutedEventArgs e)
    {
        // A blank or whitespace-only key stops here without a request and without disabling the
        // buttons.
        if (string.IsNullOrWhiteSpace(KeyBox.Text))
        {
            ShowStatus("Enter your license key first.");
            return;
        }

        SetBusy(true);
        ShowStatus("Activating…");

        var outcome = await _license.ActivateAsync(LicenseKey.From(KeyBox.Text), DateTime.UtcNow);
        ShowStatus(MessageFor(outcome));

        if (outcome is LicenseActivationOutcome.Activated)
        {
            Activated?.Invoke();
        }

        // Re-enabled only after Activated has run, so the host's handlers run while both buttons
        // are still held.
        SetBusy(false);
    }

    private async void DeactivateThisMachine(object? sender, RoutedEventArgs e)
    {
        SetBusy(true);
        ShowStatus("Deactivating…");

        var outcome = await _license.DeactivateAsync();
        ShowStatus(MessageFor(outcome));

        if (outcome is LicenseDeactivationOutcome.Deactivated)
        {
            Deactivated?.Invoke();
        }

        SetBusy(false);
    }

    /// <summary>
    /// A new outcome type without an arm here throws, so each outcome needs its own message.
    /// </summary>
    private static string MessageFor(LicenseActivationOutcome outcome) => outcome switch
    {
        LicenseActivationOutcome.Activated => "Activated. Thank you!",
        LicenseActivationOutcome.ActivationLimitReached => "This license's machines are all in use. Free a slot in the customer portal, then try again.",
        LicenseActivationOutcome.LicenseKeyNotRecognized => "That license key wasn't recognized. Check it and try again.",
        LicenseActivationOutcome.PolarUnreachable => "Couldn't reach the licensing server. Check your internet connection and try again.",
        _ => throw new InvalidOperationException($"Unhandled activation outcome: {outcome.GetType().Name}."),
    };

    private static string MessageFor(LicenseDeactivationOutcome outcome) => outcome switch
    {
        LicenseDeactivationOutcome.Deactivated => "This machine has been deactivated — its license slot is free again.",
        LicenseDeactivationOutcome.PolarUnreachable => "Couldn't reach the licensing server to deactivate. Check your connection, or free the slot in the customer portal.",
        _ => throw new InvalidOperationException($"Unhandled deactivation outcome: {outcome.GetType().Name}."),
    };

    private void SetBusy(bool busy)
    {
        // Both buttons are toggled together so an activation and a deactivation can never run at
        // the same time.
        ActivateButton.IsEnabled = DeactivateButton.IsEnabled = !busy;
    }

    private void ShowStatus(string message)
    {
        StatusText.Text = message;
        // StatusText starts hidden, and once shown it stays visible, even across ReflectLicensed.
        StatusText.IsVisible = true;
    }
}
