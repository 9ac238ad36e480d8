using Sentry;
using Sentry.Serilog;
using Serilog;
using Quaviren.Telemetry.Sinks;

namespace Quaviren.Telemetry.ErrorReporting;

/// <summary>
/// Sole egress of Quaviren's Sentry channel (<see cref="TelemetryChannels.ErrorReport"/>):
/// automatic warning/error reporting, the post-restart send of a captured crash,
/// and the user-triggered feedback send. The mode flip is this class's concern alone —
/// log-capture callers never see the channel.
/// </summary>
public static class ErrorReporting
{
    /// <summary><see langword="true"/> when warnings/errors are being sent automatically.</summary>
    public static bool AutomaticReportingEnabled => TelemetryChannels.Configuration.AutomaticReportingEnabled;

    /// <summary>
    /// Add a Sentry sink that routes logged warning and error events into the error-report channel.
    /// The sink never initializes the SDK: while reporting is off it ships nothing, and once the
    /// consent hook arms the channel the already-logged history flushes automatically.
    /// </summary>
    public static void RouteLoggedErrors(LoggerConfiguration loggerConfiguration) =>
        loggerConfiguration.WriteTo.Sentry(sink =>
        {
            // The SDK is initialized elsewhere; with this off, the sink ships nothing until that
            // client exists.
            sink.InitializeSdk = false;
            // Information-level and above are kept as breadcrumbs, so the context leading up to an
            // error travels with it.
            sink.MinimumBreadcrumbLevel = Serilog.Events.LogEventLevel.Information;
            // Only Error and above become events, even though the summary mentions warnings.
            sink.MinimumEventLevel = Serilog.Events.LogEventLevel.Error;
        });

    /// <summary>Flush any crash event already enqueued this run, bounded to <see cref="CrashReportSendDeadline"/>.</summary>
    public static void ReportPendingCrashNow() => SentrySdk.Flush(CrashReportSendDeadline);

    /// <summary>
    /// Send the user's feedback. While automatic reporting is on it rides the long-lived
    /// error-report client (self-flushed by the background sender); while it is off the event
    /// would queue on a client with an open-ended drain, so it is handed to a one-off off-thread
    /// send the app tears down once flushed.
    /// </summary>
    /// <param name="feedback">The user's typed feedback.</param>
    public static void SendUserFeedback(UserFeedback feedback, bool includeSessionLog)
    {
        // Both paths send the same converted feedback and hint, so the choice of client below
        // changes only where it is sent.
        var submission = ToSentryFeedback(feedback);
        var hint = includeSessionLog ? WithSessionLogAttached() : null;

        // The long-lived client is used only while automatic reporting is on; otherwise the send
        // goes through a one-off client.
        if (AutomaticReportingEnabled)
        {
            SentrySdk.CaptureFeedback(submission, hint: hint);
        }
        else
        {
            SendThroughOneOffClient(client => client.CaptureFeedback(submission, out _, hint: hint));
        }
    }

    /// <summary>
    /// Link and send feedback to last crash. Extracted from <see cref="SendConsentedCrashReport"/>
    /// so the feedback lands in the same flush window as the crash event (Sentry drains the
    /// process-wide queue as a unit).
    /// 
    /// Could be wrong behaviour, as the crash report might not actually have been sent, and we will report feedback on non existing report id.
    /// </summary>
    /// <param name="feedback">The message and optional contact email the user typed.</param>
    public static void SendFeedbackOnJustReportedCrash(UserFeedback feedback)
    {
        // Reads the last event ID that the process-wide SDK captured, so the feedback links to
        // whatever event came last.
        SentrySdk.CaptureFeedback(ToSentryFeedback(feedback, SentrySdk.LastEventId));
        // Flushes here so the feedback goes out in the same bounded window as the crash event.
        SentrySdk.Flush(CrashReportSendDeadline);
    }

    /// <summary>
    /// The post-restart egress of a consented crash: the captured report (the app's
    /// <see cref="UnhandledExceptionReportEnricher"/> tags it with both session logs) plus any
    /// user feedback, sent on a one-off client so the always-armed channel never asks when the
    /// user chose to report manually.
    /// </summary>
    /// <param name="exception">The exception rebuilt from the captured crash file.</param>
    /// <param name="feedback">The optional feedback typed at the prompt; <c>null</c> when not.</param>
    public static void SendConsentedCrashReport(Exception exception, UserFeedback? feedback) =>
        SendAndFlushOneOffClient(ConsentedCrashSend(new SentryEvent(exception), feedback)).GetAwaiter().GetResult();

    /// <summary>
    /// The post-restart egress of a consented crash from an OS-level worker process: an event
    /// message rather than an exception (no <see cref="Exception"/> object survives the detour
    /// through the op file), otherwise identical to <see cref="SendConsentedCrashReport"/> — one
    /// shape of crash event, whichever thread it came from.
    /// </summary>
    /// <param name="crashDescription">The message the app-side watcher found in the op file.</param>
    /// <param name="feedback">The optional feedback typed at the prompt; <c>null</c> when not.</param>
    public static void SendConsentedWorkerCrashReport(string crashDescription, UserFeedback? feedback) =>
        SendThroughOneOffClient(ConsentedCrashSend(new SentryEvent { Message = crashDescription }, feedback));

    /// <summary>
    /// Feedback is captured after the crash event because it needs the event ID that CaptureEvent
    /// returns.
    /// </summary>
    private static Action<SentryClient> ConsentedCrashSend(SentryEvent crashReport, UserFeedback? feedback) =>
        client =>
        {
            // Set on the event before capture, so both exception reports and worker message
            // reports go out as Fatal.
            crashReport.Level = SentryLevel.Fatal;   // a consented report is always a crash, tagged or not
            var crashReportId = client.CaptureEvent(crashReport, hint: WithSessionLogAttached());

            if (feedback is not null)
            {
                // The hint is null here because the crash event already carries the session log,
                // so it is not attached twice.
                client.CaptureFeedback(ToSentryFeedback(feedback, crashReportId), out _, hint: null);
            }
        };

    /// <summary>Send a consented request off-thread — callers never block on network or serialization.</summary>
    private static void SendThroughOneOffClient(Action<SentryClient> send) =>
        _ = Task.Run(() => SendAndFlushOneOffClient(send));

    /// <summary>
    /// The client is disposed when this method returns, so the flush must be awaited first or
    /// queued events would be dropped.
    /// </summary>
    private static async Task SendAndFlushOneOffClient(Action<SentryClient> send)
    {
        // The one-off client is built from the report-targeting options, so it does not depend on
        // the long-lived client being armed.
        using var client = new SentryClient(SentryBackend.ReportTargetingOptions());
        send(client);
        await client.FlushAsync(ConsentedSendDeadline);
    }

    private static SentryFeedback ToSentryFeedback(UserFeedback feedback, SentryId? associatedCrashReport = null) =>
        new(feedback.Message, feedback.ContactEmail, associatedEventId: associatedCrashReport);

    /// <summary>
    /// Flush the diagnostic channel to disk and hang the current session log on
    /// the request as an attachment. Consent covers everything the user is asked
    /// about, and the session log is the app's own plain-text record — unshipped
    /// today precisely because nobody ever chose to send one.
    /// </summary>
    private static SentryHint WithSessionLogAttached()
    {
        // Flushes before attaching so the attached file contains the entries written up to this
        // point.
        TelemetryChannels.SessionLog.Flush();

        var hint = new SentryHint();
        hint.AddAttachment(TelemetryChannels.SessionLog.CurrentFile);
        return hint;
    }

    /// <summary>Bound on the startup flush; anything not sent in this window keeps running in the background.</summary>
    private static readonly TimeSpan CrashReportSendDeadline = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Deadline for the blocking post-restart send. On timeout the one-off client is torn down
    /// and the event is lost: that is the meaning of "not crash again on next startup".
    /// </summary>
    private static readonly TimeSpan ConsentedSendDeadline = TimeSpan.FromSeconds(10);
}
