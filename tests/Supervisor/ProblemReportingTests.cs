using Quaviren.Diagnostics;
using Quaviren.Supervisor.ProblemReporting;
using Quaviren.Supervisor.Supervision;
using Quaviren.Telemetry;
using Sentry;

namespace Quaviren.Tests.Supervisor;

/// <summary>
/// Report a problem, and the consent asked before a worker crash is reported. The report is followed into the
/// Sentry SDK, where the test's own client drops it; a report sent on a client of its own goes to a proxy on
/// this machine that refuses it. Nothing leaves the machine.
/// </summary>
public sealed class ProblemReportingTests : IDisposable
{
    private readonly string _logs = Directory.CreateTempSubdirectory("quaviren-session-logs-").FullName;

    [Fact]
    public void A_problem_report_reaches_the_SDK_with_the_session_log_and_a_crash_report_goes_only_with_consent()
    {
        Logging.ConfigureStartingNewSession(_logs);
        Serilog.Log.ForContext<ProblemReportingTests>().Information("The user dragged a window to desktop 3.");
        // Automatic reporting is on, as by default: reports ride the process's SDK client.
        TelemetryChannels.Begin(new TelemetryConfiguration
        {
            AutomaticReportingEnabled = true,
            UsageInformationEnabled = false,
            IsInstalledBuild = false,
            BuildVersion = "1.4.0",
            DiagnosticsDirectory = _logs,
        }, Logging.SessionLog).Dispose();

        SentryEvent? sent = null;
        string? attachedLog = null;
        using (SentrySdk.Init(options =>
        {
            options.Dsn = "https://key@sentry.invalid/1";
            options.SendClientReports = false;
            options.SetBeforeSendFeedback((feedback, hint) =>
            {
                sent = feedback;
                using var log = new StreamReader(hint.Attachments.Single().Content.GetStream());
                attachedLog = hint.Attachments.Single().FileName + "\n" + log.ReadToEnd();
                return null;
            });
        }))
        {
            HeadlessUi.Run(() =>
            {
                var window = new ReportProblemWindow();
                window.Show();
                window.ProblemDescriptionBox.Text = "The overlay opened on the wrong monitor.";
                window.ContactEmailBox.Text = " someone@example.test ";
                HeadlessUi.Click(window, "Send report");
            });
            SentrySdk.Flush(TimeSpan.FromSeconds(5));
        }

        Assert.Equal(("The overlay opened on the wrong monitor.", "someone@example.test"), (sent!.Contexts.Feedback!.Message, sent.Contexts.Feedback.ContactEmail));
        Assert.StartsWith(Path.GetFileName(Logging.SessionLog.CurrentFile) + "\n", attachedLog);
        Assert.Contains("The user dragged a window to desktop 3.", attachedLog);
        Assert.Equal("Thanks — your report is on its way.", HeadlessUi.Run(() => HeadlessUi.Find<Avalonia.Controls.TextBlock>(HeadlessUi.WindowTitled("Quaviren"), _ => true).Text));

        using var proxy = new LoopbackProxy();
        HeadlessUi.Run(() =>
        {
            CrashReportConsentNotice.Show("The worker process crashed after running for 4s.");
            HeadlessUi.Click(HeadlessUi.WindowTitled("Quaviren — Crash report"), "Don't send");
        });
        Thread.Sleep(500);
        Assert.Empty(proxy.Requests);

        HeadlessUi.Run(() =>
        {
            CrashReportConsentNotice.Show("The worker process crashed after running for 4s.");
            HeadlessUi.Click(HeadlessUi.WindowTitled("Quaviren — Crash report"), "Send crash report");
        });
        HeadlessUi.WaitUntil(() => proxy.Requests.Count > 0, "the crash report is sent");
        Assert.StartsWith("CONNECT o0.ingest.de.sentry.io:443 ", proxy.Requests[0]);
        HeadlessUi.CloseAll();
    }

    public void Dispose()
    {
        Logging.Flush();
        Directory.Delete(_logs, recursive: true);
    }
}
