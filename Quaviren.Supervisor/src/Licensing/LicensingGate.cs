using Compze.Internals.Logging;
using Quaviren.Foundation.SystemEX.ThreadingEX.TasksEX;
using Quaviren.Licensing;
using Quaviren.Licensing.FreeTrial;
using Quaviren.Licensing.MachineIdentity;
using Quaviren.Licensing.PaidLicense;
using Quaviren.Licensing.Polar;

namespace Quaviren.Supervisor.Licensing;

/// <summary>
/// The fail-closed entitlement gate the Supervisor resolves on its startup thread, before anything is hosted.
/// When a window appears (see <see cref="DecideStartupLicensing"/>), the only control offered is the
/// <see cref="LicensingWindow"/>.
/// </summary>
internal sealed class LicensingGate : IDisposable
{
    private static readonly ILogger Log = CompzeLogger.For<LicensingGate>();

    private readonly PolarLicenseGateway _gateway;
    private readonly LicensingWindow _window;

    private LicensingGate(PolarLicenseGateway gateway, LicensingWindow window)
    {
        _gateway = gateway;
        _window = window;
    }

    /// <summary>
    /// The Supervisor's fail-closed decision for a single startup, taken before any product work.
    /// When the entitlement is not <c>Blocked</c>, <c>MayRun</c> carries the entitlement the product must
    /// start with; otherwise the licensing window is shown and the gate is returned in <c>Blocked</c>.
    /// </summary>
    public static StartupLicensing DecideStartupLicensing(Action onActivated, Action onDeclined)
    {
        MachineGuid machine = MachineGuid.OfThisMachine();
        PolarLicenseGateway gateway = PolarLicenseGateway.For(PolarEnvironment.Active);
        return DecideStartupLicensing(onActivated, onDeclined, gateway, MachineLicense.On(machine, gateway), MachineTrial.On(machine));
    }

    /// <summary>The decision over the given licence server, licence and trial (the production ones above).</summary>
    internal static StartupLicensing DecideStartupLicensing(Action onActivated, Action onDeclined, PolarLicenseGateway gateway, MachineLicense licenses, MachineTrial trial)
    {
        EntitlementEvaluator evaluator = new(trial, licenses);

        Entitlement entitlement = EvaluateOffTheUiThread(evaluator);
        Log.Info($"Startup entitlement: {entitlement.GetType().Name}.");

        // Any entitlement other than Blocked lets the product start; this is the only branch that
        // returns MayRun, so a failed evaluation can only run the product if the evaluator reports
        // it as not Blocked.
        if (entitlement is not Entitlement.Blocked blocked)
        {
            // The gateway is only kept alive while the licensing window may still need it; once
            // the product may run, nothing here holds it.
            gateway.Dispose();
            return new StartupLicensing.MayRun(entitlement);
        }

        // The window and gateway stay open past this return; the caller owns them through the
        // returned gate and ends both by disposing it.
        LicensingWindow window = new(blocked, licenses, onActivated, onDeclined);
        LicensingGate gate = new(gateway, window);
        // Shown before returning, so the blocked result always comes back with its window already
        // visible and in front.
        window.Show();
        window.BringToForeground();
        return new StartupLicensing.Blocked(gate);
    }

    private static Entitlement EvaluateOffTheUiThread(EntitlementEvaluator evaluator) =>
        // Run to completion here rather than awaited: the product may not open until the question is answered.
        TaskEX.RunSync(() => evaluator.EvaluateAsOf(DateTime.UtcNow));

    public void Dispose()
    {
        // The window is closed before the gateway is disposed, so the window never outlives the
        // connection it may still use.
        _window.Close();
        _gateway.Dispose();
    }
}

/// <summary>
/// Where the Supervisor's startup licensing question has been left: either <see cref="MayRun"/>, and the
/// product is hosted, or <see cref="Blocked"/>, and nothing is, with the licensing window as the only control.
/// </summary>
internal abstract class StartupLicensing
{
    /// <summary>
    /// A private constructor keeps MayRun and Blocked as the only two outcomes, so callers can
    /// match on them exhaustively.
    /// </summary>
    private StartupLicensing()
    {
    }

    /// <summary>
    /// The product may run, started with the entitlement decided at startup rather than asking again.
    /// </summary>
    public sealed class MayRun : StartupLicensing
    {
        public MayRun(Entitlement entitlement) => Entitlement = entitlement;

        /// <summary>
        /// The entitlement the Supervisor validated at startup.
        /// </summary>
        public Entitlement Entitlement { get; }
    }

    /// <summary>
    /// Nothing is erected: the only control there is is the licensing window held by <see cref="Gate"/>.
    /// </summary>
    public sealed class Blocked : StartupLicensing
    {
        public Blocked(LicensingGate gate) => Gate = gate;

        public LicensingGate Gate { get; }
    }
}
