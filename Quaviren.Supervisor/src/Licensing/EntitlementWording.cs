using System;
using Quaviren.Licensing;
using Quaviren.Licensing.PaidLicense;
using Quaviren.Licensing.Polar;

namespace Quaviren.Supervisor.Licensing;

/// <summary>
/// What the supervisor tells the user about an <see cref="Entitlement"/>, in each place it says it: the tray's
/// licence item, About's status line, the license window's status and the blocked start's explanation. One
/// place, so the tray, About and the windows never word the same standing differently.
/// </summary>
internal static class EntitlementWording
{
    /// <summary>The tray's Help item that opens the license window.</summary>
    public static string TrayMenuLabel(Entitlement entitlement) => entitlement switch
    {
        Entitlement.MayRunLicensed => "Manage license…",
        Entitlement.MayRunOnTrial trial => $"Trial: {DaysLeft(trial.TrialRemaining)} — activate a license…",
        Entitlement.Blocked => "Activate a license…",
        _ => throw Unhandled(entitlement),
    };

    /// <summary>About's one-line status.</summary>
    public static string AboutStatusLine(Entitlement entitlement) => entitlement switch
    {
        Entitlement.MayRunLicensed { License.ConfirmedOnline: true } => "Licensed.",
        Entitlement.MayRunLicensed => "Licensed (not confirmed online just now; it keeps working offline for a while).",
        Entitlement.MayRunOnTrial trial => $"Free trial: {DaysLeft(trial.TrialRemaining)}.",
        Entitlement.Blocked => "Not licensed.",
        _ => throw Unhandled(entitlement),
    };

    /// <summary>The license window's status, above the license panel.</summary>
    public static string LicenseWindowStatusLine(Entitlement entitlement) => entitlement switch
    {
        Entitlement.MayRunLicensed { License.ConfirmedOnline: true } => "Quaviren is licensed on this computer.",
        Entitlement.MayRunLicensed =>
            "Quaviren is licensed on this computer. The licensing server couldn't be reached just now, so the license was accepted offline; connect to the internet within 30 days of its last confirmation to keep it.",
        Entitlement.MayRunOnTrial trial =>
            $"You're on the free trial: {DaysLeft(trial.TrialRemaining)}. Activate a license key to keep using Quaviren after it ends.",
        Entitlement.Blocked blocked => BlockedSituation(blocked),
        _ => throw Unhandled(entitlement),
    };

    /// <summary>Why Quaviren will not start, and what the user can do about it.</summary>
    public static string BlockedSituation(Entitlement.Blocked blocked) => blocked.LicenseStanding switch
    {
        LicenseStanding.NotActivatedOnThisMachine =>
            "Your free trial has ended. Activate a license key to keep using Quaviren.",
        LicenseStanding.LicenseRefused { Reason: LicenseInvalidReason.Revoked } =>
            "This computer's license has been revoked, and the free trial has ended. Activate a valid license key to keep using Quaviren.",
        LicenseStanding.LicenseRefused { Reason: LicenseInvalidReason.Disabled } =>
            "This computer's license key has been disabled, and the free trial has ended. Activate a valid license key to keep using Quaviren.",
        LicenseStanding.LicenseRefused refused =>
            $"The licensing server didn't accept this computer's license ({refused.PolarMessage}), and the free trial has ended. Activate a valid license key to keep using Quaviren.",
        LicenseStanding.LicenseUnconfirmed unconfirmed =>
            $"Quaviren hasn't been able to confirm your license with the licensing server since {unconfirmed.LastConfirmedUtc.ToLocalTime():d}, and the free trial has ended. Connect to the internet and start Quaviren again, or activate your key below.",
        _ => throw new InvalidOperationException($"A blocked start cannot stand on {blocked.LicenseStanding.GetType().Name}."),
    };

    /// <summary>For example "12 days left", "1 day left", or "its last day" once less than that remains.</summary>
    private static string DaysLeft(TimeSpan remaining)
    {
        var days = (int)Math.Ceiling(remaining.TotalDays);
        return days switch
        {
            <= 0 => "its last day",
            1 => "1 day left",
            _ => $"{days} days left",
        };
    }

    private static InvalidOperationException Unhandled(Entitlement entitlement) =>
        new($"Unhandled entitlement: {entitlement.GetType().Name}.");
}
