using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Quaviren.AvaloniaEX.ControlsEX;
using Quaviren.Telemetry.ErrorReporting;

namespace Quaviren.Supervisor.ProblemReporting;

/// <summary>
/// Dialog for a user-initiated problem report. Type a description, optionally
/// leave a contact email, and (by default) include the diagnostic log; Send reports straight to the
/// developers without leaving the app.
/// </summary>
public sealed partial class ReportProblemWindow : QuavirenAvaloniaWindow
{
    public ReportProblemWindow()
    {
        InitializeComponent();

        // Send starts disabled in the markup; enabling it only for non-blank text keeps the
        // description passed on Send non-empty.
        ProblemDescriptionBox.TextChanged += (_, _) =>
            SendButton.IsEnabled = !string.IsNullOrWhiteSpace(ProblemDescriptionBox.Text);
        CancelButton.Click += (_, _) => Close();
        SendButton.Click += (_, _) => SendAndClose();
    }

    private void SendAndClose()
    {
        // A null (indeterminate) check state leaves the log out.
        ErrorReporting.SendUserFeedback(
            new UserFeedback(ProblemDescriptionBox.Text!, ContactEmailBox.Text),
            IncludeDiagnosticLogCheckBox.IsChecked == true);
        Close();
        Notice.ShowTransient("Quaviren", "Thanks — your report is on its way.");
    }
}
