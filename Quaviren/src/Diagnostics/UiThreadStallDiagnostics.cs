using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Avalonia.Threading;
using Compze.Internals.Logging;
using Microsoft.Diagnostics.Runtime;
using Vanara.PInvoke;

namespace Quaviren.Diagnostics;

/// <summary>
/// Detects a wedged UI thread and captures <em>its</em> managed stack while the wedge is still in place.
/// </summary>
/// <remarks>
/// The shape: a <see cref="Timer" /> on the thread pool posts a trivial no-op to the UI dispatcher
/// every second. While the UI is healthy each ping returns in milliseconds. When the UI wedges, the
/// outstanding ping never comes back; once it has been more than <em>three</em> seconds without a beat, the wedged
/// thread's current managed frames are enumerated from a <em>live in-process</em> <c>ClrRuntime</c> and
/// logged.
///
/// Why sample contemporaneously: the in-process reader can enumerate a <em>random</em> thread's stack
/// (<c>ClrThread.EnumerateStackTrace</c> works against the live process for any thread), and the UI
/// thread is still wedged at that moment.
///
/// Timestamps use <see cref="Stopwatch.GetTimestamp" /> resolved through
/// <see cref="Stopwatch.GetElapsedTime(long)" />, which honours the high-resolution counter's frequency
/// rather than assuming managed-<see cref="TimeSpan" /> tick resolution.
/// </remarks>
internal static class UiThreadStallDiagnostics
{
    private static readonly ILogger Log = CompzeLogger.For(typeof(UiThreadStallDiagnostics));
    private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan HangThreshold = TimeSpan.FromSeconds(3);
    private static Timer? _watchdog;

    private static uint _uiThreadOsId;

    /// <summary>Install the watchdog. Call once, after the Avalonia UI dispatcher exists.</summary>
    public static void Install()
    {
        // Records the calling thread's id, so Install must run on the UI thread; otherwise the
        // lookup in the snapshot finds a different thread or none.
        _uiThreadOsId = Kernel32.GetCurrentThreadId();

        var ui = Dispatcher.UIThread;
        var pingOutstanding = false;
        var pingPostedAt = 0L; // Stopwatch.GetTimestamp() when the outstanding ping was posted.
        var stackCaptured = false;

        // Held in a static field so the timer is not garbage-collected. A zero due time sends the
        // first ping immediately.
        _watchdog = new Timer(_ =>
        {
            if (!pingOutstanding)
            {
                // Post a no-op that exists solely to be acknowledged.
                pingOutstanding = true;
                // Reset for each new ping, so a later, separate stall is logged again after the UI
                // recovers.
                stackCaptured = false;
                pingPostedAt = Stopwatch.GetTimestamp();
                // Posted at Send priority so a backlog of normal-priority work does not make the
                // stall detector wait behind it — that would mask the very wedge it exists to find.
                ui.InvokeAsync(() => pingOutstanding = false, DispatcherPriority.Send);
            }
            else
            {
                // The UI has not serviced its queue. How long for?
                var stall = Stopwatch.GetElapsedTime(pingPostedAt);
                // Ticks come once a second, so the capture happens about three to four seconds
                // after the ping was posted. The flag allows one capture per stall, even though
                // the timer keeps firing.
                if (stall > HangThreshold && !stackCaptured)
                {
                    stackCaptured = true;
                    CaptureWedgedUiStack(stall);
                }
            }
        }, state: null, dueTime: TimeSpan.Zero, period: PingInterval);
    }

    /// <summary>
    /// Enumerate the wedged UI thread's managed frames from a live in-process <see cref="ClrRuntime"/>
    /// and log them.
    /// </summary>
    private static void CaptureWedgedUiStack(TimeSpan stall)
    {
        try
        {
            using var target = DataTarget.CreateSnapshotAndAttach(Environment.ProcessId);
            // Uses the first CLR loaded in the process. If there is none, this throws and the
            // catch below handles it.
            var runtime = target.ClrVersions[0];
            // The snapshot is of this very process, so the DAC beside the runtime it runs on is the
            // matching one, whatever version the snapshot reports (a Linux core dump reports none).
            using var clr = runtime.CreateRuntime(DacBesideThisRuntime(runtime), ignoreMismatch: true);

            var uiThread = clr.Threads.FirstOrDefault(t => t.OSThreadId == _uiThreadOsId);
            if (uiThread is null)
            {
                Log.Warning($"UI thread wedged for {stall.TotalSeconds:F1}s — but it was not found in the snapshot.", nameof(CaptureWedgedUiStack));
                return;
            }

            var builder = new System.Text.StringBuilder($"UI thread wedged for {stall.TotalSeconds:F1}s — managed stack (leaf first):\n");
            // Capped at 50 frames to keep the log entry bounded. Deep recursion loses its
            // outermost frames.
            foreach (var frame in uiThread.EnumerateStackTrace().Take(50))
                builder.AppendLine($"    {Describe(frame)}");
            Log.Warning(builder.ToString(), nameof(CaptureWedgedUiStack));
        }
        catch (Exception captureFailed)
        {
            // Swallowed here because an unhandled exception on a timer callback would end the
            // process.
            Log.Warning($"UI stack capture failed after a {stall.TotalSeconds:F1}s stall: {captureFailed.GetType().Name}: {captureFailed.Message}", nameof(CaptureWedgedUiStack));
        }
    }

    private static string DacBesideThisRuntime(ClrInfo runtime) => Path.Combine(
        System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory(),
        Path.GetFileName(runtime.DebuggingLibraries.First(it => it.Kind == DebugLibraryKind.Dac).FileName));

    /// <summary>Human-readable one-liner for a single managed frame.</summary>
    private static string Describe(ClrStackFrame frame)
    {
        var method = frame.Method;
        // Runtime and native frames have no managed method, so their kind and name are shown
        // instead.
        return method is null
            ? $"[{frame.Kind}] {frame.FrameName ?? "native"}"
            : method.Type.Name + "." + method.Name;
    }
}
