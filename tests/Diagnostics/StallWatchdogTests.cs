using System.Reflection;
using System.Runtime.CompilerServices;
using Quaviren.Diagnostics;
using Quaviren.Tests.Supervisor;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace Quaviren.Tests.Diagnostics;

/// <summary>The UI-thread stall watchdog: a UI thread that stops answering for over three seconds has its stack logged.</summary>
public sealed class StallWatchdogTests
{
    [Fact]
    public void A_UI_thread_stall_over_three_seconds_is_logged_with_the_stack_the_UI_thread_is_stuck_in()
    {
        var logged = new Logged();
        var previous = Log.Logger;
        Log.Logger = new LoggerConfiguration().WriteTo.Sink(logged).CreateLogger();
        try
        {
            // Installed on the UI thread, which then stays wedged until the watchdog has logged: its ticks
            // and its snapshot of the process take as long as a busy machine makes them.
            HeadlessUi.Run(() =>
            {
                UiThreadStallDiagnostics.Install();
                WedgeUntilTheWatchdogLogs(logged);
            });

            var stall = Assert.Single(logged.Lines, it => it.Contains("UI thread wedged for"));
            Assert.Contains("managed stack", stall);
            Assert.Contains($"{nameof(StallWatchdogTests)}.{nameof(WedgeUntilTheWatchdogLogs)}", stall);
        }
        finally
        {
            // The watchdog is the worker's for its whole life; the test process stops it again.
            ((Timer?)typeof(UiThreadStallDiagnostics).GetField("_watchdog", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null))?.Dispose();
            Log.Logger = previous;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void WedgeUntilTheWatchdogLogs(Logged logged) => logged.FromWatchdog.Wait(TimeSpan.FromMinutes(2));

    private sealed class Logged : ILogEventSink
    {
        private readonly List<string> _lines = [];

        public IReadOnlyList<string> Lines
        {
            get { lock (_lines) return [.. _lines]; }
        }

        /// <summary>Set once the watchdog has logged anything: the stall with its stack, or why it has none.</summary>
        public ManualResetEventSlim FromWatchdog { get; } = new();

        public void Emit(LogEvent logEvent)
        {
            lock (_lines) _lines.Add(logEvent.RenderMessage());
            if (logEvent.Properties.TryGetValue("SourceContext", out var source) && source.ToString().Contains(typeof(UiThreadStallDiagnostics).FullName!))
                FromWatchdog.Set();
        }
    }
}
