using Quaviren.Telemetry.Metrics;
using Sentry;
using System.Collections.Generic;

namespace Quaviren.Telemetry.Sinks;

/// <summary>
/// The metrics channel's <see cref="IMetricsSink"/>: every result lands as a
/// Sentry distribution in milliseconds, carrying the result's attributes.
/// </summary>
internal sealed class SentryMetricsSink : IMetricsSink
{
    /// <summary>
    /// Example: a duration of 1.5 seconds is emitted as 1500 milliseconds.
    /// </summary>
    public void Publish(DurationMetricResult result)
    {
        // Copied into name/value pairs in the result's order; an empty attribute list yields an
        // empty array.
        KeyValuePair<string, object>[] attributes =
            new KeyValuePair<string, object>[result.Attributes.Count];
        for (int i = 0; i < result.Attributes.Count; i++)
        {
            attributes[i] = new KeyValuePair<string, object>(
                result.Attributes[i].Name,
                result.Attributes[i].Value);
        }

        // Distribution, not timing: the result carries a duration.
        SentrySdk.Metrics.EmitDistribution(
            result.MetricName,
            result.Duration.TotalMilliseconds,
            MeasurementUnit.Duration.Millisecond,
            attributes);
    }
}
