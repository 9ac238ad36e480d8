/*
 * Internal contract through which duration metric results are handed to a sink.
 */
using Quaviren.Telemetry.Metrics;

namespace Quaviren.Telemetry.Sinks;
#pragma warning disable CA1040
internal interface IMetricsSink
#pragma warning restore CA1040
{
    void Publish(DurationMetricResult result);
}
