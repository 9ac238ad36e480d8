using System;
using System.Collections.Generic;

namespace Quaviren.Telemetry.Metrics;

/// <summary>
/// One measured duration with its attributes, the result every duration
/// metric channels through <see cref="MetricResultsPublisher"/>. The metric
/// name is the caller's say-so.
/// </summary>
public sealed record DurationMetricResult(
    string MetricName,
    TimeSpan Duration,
    IReadOnlyList<MetricAttribute> Attributes);

/// <summary>
/// One attribute of a duration metric: what the metric is cut by.
/// </summary>
public readonly record struct MetricAttribute(string Name, string Value);
