// Stand-in for the Compze library's dependency injection (not served): written from this tree's calls.
using Compze.DependencyInjection.Abstractions;

namespace Compze.DependencyInjection;

/// <summary>
/// Collects component registrations. A container builder made from a registrar reads them when it builds,
/// so every registration must come before the build.
/// </summary>
public abstract class ComponentRegistrar : IComponentRegistrar
{
    private readonly Lock _lock = new();
    private readonly List<ComponentRegistration> _registrations = [];

    /// <summary>Adds the registrations; a service type may be registered only once.</summary>
    public ComponentRegistrar Register(params ComponentRegistration[] registrations)
    {
        using (_lock.EnterScope())
        {
            foreach (var registration in registrations)
            {
                ArgumentNullException.ThrowIfNull(registration);
                var taken = registration.ServiceTypes.FirstOrDefault(serviceType =>
                    _registrations.Any(it => it.ServiceTypes.Contains(serviceType)));
                if (taken is not null)
                    throw new InvalidOperationException($"{taken.FullName} is already registered.");
                _registrations.Add(registration);
            }
        }
        return this;
    }

    public abstract IComponentRegistrar Clone();

    internal IReadOnlyList<ComponentRegistration> Registrations
    {
        get
        {
            using (_lock.EnterScope()) return [.. _registrations];
        }
    }
}
