using Compze.Internals.Logging;
using Compze.Threading;
using System;
using System.Diagnostics;
using System.Linq;

namespace Quaviren.Telemetry.Metrics;

/// <summary>
/// One metric, authored as one class: the duration from a narrated start of
/// a happening to its finish. The start and the finish are separate
/// reactions, so this class owns the pending timing; its gate keeps one
/// pending timing per metric.
/// </summary>
public abstract class DurationMetric
{
    private static readonly ILogger Log = CompzeLogger.For<DurationMetric>();

    private readonly string _name;
    private readonly MetricResultsPublisher _resultsPublisher;
    private readonly TimeSpan _warnWhenUnresolvedAfter;
    private readonly IMonitor _gate = IMonitor.New();
    /// <summary>
    /// Null means no timing is pending. A Stopwatch timestamp, so wall-clock changes never skew a
    /// duration.
    /// </summary>
    private long? _pendingStartedAt;

    private protected DurationMetric(
        string name,
        MetricResultsPublisher resultsPublisher,
        TimeSpan? warnWhenUnresolvedAfter = null)
    {
        _name = name;
        _resultsPublisher = resultsPublisher;
        // Default ten seconds: a timing older than this is treated as orphaned and never
        // published.
        _warnWhenUnresolvedAfter = warnWhenUnresolvedAfter ?? TimeSpan.FromSeconds(10);
    }

    /// <summary>
    /// The happening's start was narrated: the timing begins. A pending
    /// timing that has gone stale is warned about first, then replaced.
    /// </summary>
    private protected void Start()
    {
        // A second Start before Complete or Cancel overwrites the first timing; only the latest
        // start is measured.
        _gate.Locked(() =>
        {
            WarnIfPendingTimingIsStale();
            _pendingStartedAt = Stopwatch.GetTimestamp();
            Log.Debug($"{_name}: timing started");
        });
    }

    /// <summary>
    /// The resolving handler finished successfully: the measured duration is
    /// published with its attributes. A finish without a pending start is
    /// warned about, not recorded as a zero, and so is a finish against a
    /// timing older than the warning threshold.
    /// </summary>
    private protected void Complete(params MetricAttribute[] attributes)
    {
        _gate.Locked(() =>
        {
            long startedAt;
            if (_pendingStartedAt is { } pending)
            {
                startedAt = pending;
            }
            else
            {
                Log.Warning($"{_name}: completed with no timing started — a happening this metric measures finished, but its start was never narrated");
                return;
            }

            TimeSpan duration = Stopwatch.GetElapsedTime(startedAt);
            // Cleared before the stale check, so a stale timing is discarded instead of staying
            // pending for the next finish.
            _pendingStartedAt = null;

            // Example: with the default ten seconds, a 12 s duration logs a warning and publishes
            // nothing; 9.8 s is published.
            if (duration > _warnWhenUnresolvedAfter)
            {
                Log.Warning($"{_name}: completed against a stale timing started {duration.TotalSeconds:F0}s ago — not recorded (that start cannot belong to this finish; some resolution went un-narrated in between)");
                return;
            }

            Log.Info($"{_name}: {duration.TotalMilliseconds:F1}ms ({string.Join(", ", attributes.Select(it => $"{it.Name}: {it.Value}"))})");
            // Publishing runs under the gate, so a slow sink holds up Start, Complete and Cancel
            // on this metric.
            _resultsPublisher.Publish(new DurationMetricResult(_name, duration, attributes));
        });
    }

    /// <summary>
    /// The resolving handler rejected: the timing never completed, so none
    /// is published (publishing it would chart a rejection as a duration).
    /// </summary>
    private protected void Cancel()
    {
        _gate.Locked(() =>
        {
            // Checked first so an orphaned timing is reported before Cancel clears it.
            WarnIfPendingTimingIsStale();
            // Cancel with nothing pending does nothing, unlike Complete, which warns.
            if (_pendingStartedAt == null)
            {
                return;
            }

            _pendingStartedAt = null;
            Log.Debug($"{_name}: timing cancelled — resolved without the measured finish");
        });
    }

    /// <summary>
    /// Warns when a pending timing is older than the warning threshold: some
    /// happening's resolution went un-narrated.
    /// </summary>
    private void WarnIfPendingTimingIsStale()
    {
        // Only called from inside the gate, by Start and Cancel.
        if (_pendingStartedAt is { } startedAt)
        {
            TimeSpan age = Stopwatch.GetElapsedTime(startedAt);
            if (age > _warnWhenUnresolvedAfter)
            {
                Log.Warning($"{_name}: a timing started {age.TotalSeconds:F0}s ago was never resolved — some happening's resolution goes un-narrated");
            }
        }
    }
}
