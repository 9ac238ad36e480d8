/*
 * Shows a beta welcome notice that explains automatic error reporting and asks whether anonymous
 * feature-usage information may also be collected.
 */
using Quaviren.AvaloniaEX.ControlsEX;
using Quaviren.Foundation;

namespace Quaviren.Supervisor.Ui;

internal static class ReportingNotice
{
    /// <summary>
    /// Only the primary answer changes consent, turning usage information on; no callback is passed
    /// for No, so that choice runs nothing here.
    /// </summary>
    public static void Show() => Notice.Ask(
        title: "Quaviren — Reporting",
        message:
            "Welcome to the Quaviren Beta!\r\n" +
            "\r\n" +
            "For your information:\r\n" +
            "\r\n" +
            "Quaviren defaults to automatically sending error reports so that we can fix the bugs you encounter. Nothing is collected to identify you, and nothing is shared beyond the error-tracking service.\r\n" +
            "\r\n" +
            "If it still bothers you, you can toggle it off under Reporting in settings. Then nothing is sent on its own — after a crash, Quaviren asks you first.\r\n" +
            "\r\n" +
            "Will you also let us collect anonymous information about what features you use?",
        primaryLabel: "Yes, sure",
        secondaryLabel: "No",
        onPrimary: () => UsageInformationConsent.Current.SetEnabled(true)
    );
}
