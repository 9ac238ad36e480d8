using Quaviren.Foundation;
using Quaviren.Supervisor;

namespace Quaviren.Tests.Supervisor;

public sealed class ReportingNoticeTests
{
    [Fact]
    public void The_reporting_notice_is_shown_on_the_first_run_only_and_the_users_answer_is_kept()
    {
        using var userData = new UserDataFolder();
        using (ErrorReportingConsent.InstallForProcess(new ErrorReportingConsent()))
        using (UsageInformationConsent.InstallForProcess(new UsageInformationConsent()))
        {
            Assert.True(ErrorReportingConsent.Current.AutomaticReportingEnabled);
            Assert.False(UsageInformationConsent.Current.IsEnabled);

            HeadlessUi.Run(SupervisorApp.ShowReportingNoticeOnFirstRun);
            HeadlessUi.WaitUntil(() => HeadlessUi.OpenWindows.Any(window => window.Title == "Quaviren — Reporting"), "the notice is shown");
            HeadlessUi.Run(() => HeadlessUi.Click(HeadlessUi.WindowTitled("Quaviren — Reporting"), "Yes, sure"));
            Assert.True(UsageInformationConsent.Current.IsEnabled);
        }

        // The next start reads what the first one kept.
        using (ErrorReportingConsent.InstallForProcess(new ErrorReportingConsent()))
        using (UsageInformationConsent.InstallForProcess(new UsageInformationConsent()))
        {
            HeadlessUi.Run(SupervisorApp.ShowReportingNoticeOnFirstRun);
            HeadlessUi.Run(() => Avalonia.Threading.Dispatcher.UIThread.RunJobs());

            Assert.DoesNotContain(HeadlessUi.Run(() => HeadlessUi.OpenWindows), window => window.Title == "Quaviren — Reporting");
            Assert.True(UsageInformationConsent.Current.IsEnabled);
            Assert.True(ErrorReportingConsent.Current.AutomaticReportingEnabled);
        }
    }
}
