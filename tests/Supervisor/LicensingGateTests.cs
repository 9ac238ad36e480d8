using System.Net;
using Quaviren.Licensing;
using Quaviren.Supervisor.Licensing;
using Quaviren.Tests.Licensing;

namespace Quaviren.Tests.Supervisor;

/// <summary>
/// The licence gate the supervisor's start passes (SupervisorApp hands it <c>Shutdown</c> as what declining
/// does): over a licence server that never grants, an ended trial leaves only the licensing window, and closing
/// it declines; a running trial lets the start go on; anything the gate cannot settle stops the start.
/// </summary>
public sealed class LicensingGateTests
{
    [Fact]
    public void A_blocked_start_shows_only_the_licensing_window_and_closing_it_declines_while_a_running_trial_goes_on()
    {
        using var ended = new LicensingFixture(LicenceServers.Refusing()).TrialStarted(daysAgo: 31);
        var declined = 0;

        var situation = HeadlessUi.Run(() =>
        {
            var decision = LicensingGate.DecideStartupLicensing(() => { }, () => declined++, ended.Gateway, ended.License, ended.Trial);
            var window = Assert.IsType<LicensingWindow>(Assert.Single(HeadlessUi.OpenWindows));
            Assert.IsType<StartupLicensing.Blocked>(decision);
            var text = window.SituationText.Text;
            window.Close();
            return text;
        });

        Assert.Equal("Your free trial has ended. Activate a license key to keep using Quaviren.", situation);
        Assert.Equal(1, declined);

        using var running = new LicensingFixture(LicenceServers.Refusing()).TrialStarted(daysAgo: 3);
        var onTrial = HeadlessUi.Run(() =>
        {
            var decision = LicensingGate.DecideStartupLicensing(() => { }, () => declined++, running.Gateway, running.License, running.Trial);
            Assert.Empty(HeadlessUi.OpenWindows);
            return Assert.IsType<StartupLicensing.MayRun>(decision).Entitlement;
        });
        Assert.InRange(Assert.IsType<Entitlement.MayRunOnTrial>(onTrial).TrialRemaining, TimeSpan.FromDays(27) - TimeSpan.FromMinutes(1), TimeSpan.FromDays(27));
    }

    [Fact]
    public void The_gate_fails_closed_without_a_machine_identity_or_on_an_answer_it_does_not_know()
    {
        // This host has no Windows machine identity to bind a licence or a trial to.
        Assert.ThrowsAny<Exception>(() => HeadlessUi.Run(() => LicensingGate.DecideStartupLicensing(() => { }, () => { })));

        using var confused = new LicensingFixture(new HttpClient(new Answering(HttpStatusCode.InternalServerError)) { BaseAddress = new Uri("http://licence-server.invalid/") })
            .LicenceActivated();
        Assert.ThrowsAny<Exception>(() => HeadlessUi.Run(() => LicensingGate.DecideStartupLicensing(() => { }, () => { }, confused.Gateway, confused.License, confused.Trial)));
        Assert.Empty(HeadlessUi.Run(() => HeadlessUi.OpenWindows));
    }

    /// <summary>A licence server that answers every request with the same status and no body.</summary>
    private sealed class Answering(HttpStatusCode status) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(status));
    }
}
