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
            // Installed on the UI thread, which then wedges for six seconds.
            HeadlessUi.Run(() =>
            {
                UiThreadStallDiagnostics.Install();
                WedgeForSixSeconds();
            });

            var stall = Assert.Single(logged.Lines, it => it.Contains("UI thread wedged for"));
            Assert.Contains("managed stack", stall);
            Assert.Contains($"{nameof(StallWatchdogTests)}.{nameof(WedgeForSixSeconds)}", stall);
        }
        finally
        {
            // The watchdog is the worker's for its whole life; the test process stops it again.
            ((Timer?)typeof(UiThreadStallDiagnostics).GetField("_watchdog", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null))?.Dispose();
            Log.Logger = previous;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void WedgeForSixSeconds() => Thread.Sleep(TimeSpan.FromSeconds(6));

    private sealed class Logged : ILogEventSink
    {
        private readonly List<string> _lines = [];

        public IReadOnlyList<string> Lines
        {
            get { lock (_lines) return [.. _lines]; }
        }

        public void Emit(LogEvent logEvent)
        {
            lock (_lines) _lines.Add(logEvent.RenderMessage());
        }
    }
}
