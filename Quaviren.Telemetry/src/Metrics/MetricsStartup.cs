using Compze.DependencyInjection.Abstractions;
using System;
using System.Linq;

namespace Quaviren.Telemetry.Metrics;

/// <summary>
/// Resolves every concrete <see cref="DurationMetric"/> subclass from the
/// container at the composition root: an unresolved metric instruments
/// nothing, so the list is found by reflection rather than by naming the
/// classes anywhere.
/// </summary>
public static class MetricsStartup
{
    public static void StartAll(IRootResolver resolver)
    {
        // Only concrete classes in this assembly qualify; a subclass elsewhere is never resolved
        // and measures nothing.
        foreach (Type it in typeof(DurationMetric).Assembly.GetTypes().Where(it => it != null && it.IsClass && !it.IsAbstract && it.IsAssignableTo(typeof(DurationMetric))))
        {
            // The instance is discarded; resolving it is the point.
            resolver.Resolve(it);
        }
    }
}
