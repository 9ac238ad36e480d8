using Quaviren.Telemetry.Sinks;
using System.Collections.Generic;

namespace Quaviren.Telemetry.Metrics;

/// <summary>
/// Publishes duration-metric results to every sink. Metric names and
/// attribute lists are sink-independent, so a new backend joins the sink
/// list and never touches a metric class.
/// </summary>
public sealed class MetricResultsPublisher
{
    private readonly IReadOnlyList<IMetricsSink> _sinks = new[] { new SentryMetricsSink() };

    internal void Publish(DurationMetricResult result)
    {
        // Sinks run in list order on the caller's thread; an exception from one skips the rest and
        // propagates.
        foreach (IMetricsSink it in _sinks)
        {
            it.Publish(result);
        }
    }
}
