// Stand-in for the Compze library's dependency injection (not served): written from this tree's calls.
using Compze.DependencyInjection.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace Compze.DependencyInjection.Microsoft;

/// <summary>
/// Builds a container on Microsoft.Extensions.DependencyInjection from a registrar's registrations. The
/// registrar is read when <see cref="Build"/> runs, so registrations made after the builder was created
/// but before the build are included.
/// </summary>
public sealed class MicrosoftContainerBuilder(ComponentRegistrar registrar)
{
    /// <summary>
    /// Checks that every factory parameter can be resolved and builds the container. Nothing is created
    /// until it is resolved.
    /// </summary>
    public IDependencyInjectionContainer Build() => new MicrosoftDependencyInjectionContainer(registrar.Registrations);
}

internal sealed class MicrosoftDependencyInjectionContainer : IDependencyInjectionContainer, IRootResolver
{
    // The components whose factories are running on this thread, to report a dependency cycle instead of
    // recursing until the stack overflows.
    [ThreadStatic] private static List<(MicrosoftDependencyInjectionContainer Container, Type Component)>? _underConstruction;

    private readonly ServiceProvider _provider;
    // Extra service types of one component (Singleton.For<A, B>) are resolved through its first type, so the
    // one instance is created and disposed once.
    private readonly Dictionary<Type, Type> _primaryTypeByAlias = [];

    public MicrosoftDependencyInjectionContainer(IReadOnlyList<ComponentRegistration> registrations)
    {
        Validate(registrations);
        var services = new ServiceCollection();
        services.AddSingleton<IRootResolver>(this);
        foreach (var registration in registrations)
        {
            var primaryType = registration.ServiceTypes[0];
            foreach (var alias in registration.ServiceTypes.Skip(1)) _primaryTypeByAlias[alias] = primaryType;

            if (registration.Instance is { } instance)
                // Handed in from outside: Microsoft's provider never disposes instances it was given.
                services.AddSingleton(primaryType, instance);
            else if (registration.Lifestyle == Lifestyle.Singleton)
                services.AddSingleton(primaryType, _ => Create(registration));
            else
                // Transients resolved from the root provider are kept by it and disposed with it.
                services.AddTransient(primaryType, _ => Create(registration));

            if (registration.ServiceResolverFactory is { } resolverFactory)
                services.AddSingleton(typeof(IServiceResolver<>).MakeGenericType(primaryType), resolverFactory(this));
        }
        _provider = services.BuildServiceProvider();
    }

    public IRootResolver RootResolver => this;

    public TComponent Resolve<TComponent>() => (TComponent)Resolve(typeof(TComponent));

    public object Resolve(Type componentType)
    {
        var serviceType = _primaryTypeByAlias.GetValueOrDefault(componentType, componentType);
        return _provider.GetService(serviceType)
               ?? throw new InvalidOperationException($"No component is registered as {componentType.FullName}.");
    }

    /// <summary>Disposes the components the container created, the most recently created first.</summary>
    public void Dispose() => _provider.Dispose();

    private object Create(ComponentRegistration registration)
    {
        var component = registration.ServiceTypes[0];
        var underConstruction = _underConstruction ??= [];
        if (underConstruction.Contains((this, component)))
        {
            var chain = underConstruction.Where(it => it.Container == this).Select(it => it.Component.Name).Append(component.Name);
            throw new InvalidOperationException($"Circular dependency: {string.Join(" -> ", chain)}.");
        }
        underConstruction.Add((this, component));
        try
        {
            return registration.Factory!(this)
                   ?? throw new InvalidOperationException($"The factory of {component.FullName} returned null.");
        }
        finally
        {
            underConstruction.RemoveAt(underConstruction.Count - 1);
        }
    }

    /// <summary>
    /// Every factory parameter must be a registered component, <see cref="IRootResolver"/>, or the
    /// <see cref="IServiceResolver{TComponent}"/> of a component registered with one; and a singleton may
    /// depend on a tracked transient only when that transient allows it.
    /// </summary>
    private static void Validate(IReadOnlyList<ComponentRegistration> registrations)
    {
        var byServiceType = registrations
            .SelectMany(registration => registration.ServiceTypes.Select(serviceType => (serviceType, registration)))
            .ToDictionary(it => it.serviceType, it => it.registration);
        var problems = new List<string>();
        foreach (var registration in registrations)
        {
            var component = registration.ServiceTypes[0].FullName;
            foreach (var dependency in registration.DependencyTypes)
            {
                if (dependency == typeof(IRootResolver)) continue;
                ComponentRegistration? target;
                if (dependency.IsGenericType && dependency.GetGenericTypeDefinition() == typeof(IServiceResolver<>))
                {
                    var resolved = dependency.GetGenericArguments()[0];
                    if (!byServiceType.TryGetValue(resolved, out target) || target.ServiceResolverFactory is null)
                    {
                        problems.Add($"{component} depends on IServiceResolver<{resolved.FullName}>, but {resolved.FullName} is not registered .WithServiceResolver().");
                        continue;
                    }
                }
                else if (!byServiceType.TryGetValue(dependency, out target))
                {
                    problems.Add($"{component} depends on {dependency.FullName}, which is not registered.");
                    continue;
                }

                if (registration.Lifestyle == Lifestyle.Singleton && target.Lifestyle == Lifestyle.TrackedTransient && !target.AllowSingletonDependent)
                    problems.Add($"The singleton {component} depends on the tracked transient {target.ServiceTypes[0].FullName}, which is not registered .AllowSingletonDependent().");
            }
        }
        if (problems.Count > 0)
            throw new InvalidOperationException("The container cannot be built:" + Environment.NewLine + string.Join(Environment.NewLine, problems));
    }
}
