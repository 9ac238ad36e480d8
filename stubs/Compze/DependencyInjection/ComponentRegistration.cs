// Stand-in for the Compze library's dependency injection (not served): written from this tree's calls.
using Compze.DependencyInjection.Abstractions;

namespace Compze.DependencyInjection;

internal enum Lifestyle
{
    /// <summary>One instance per container, created on first resolve.</summary>
    Singleton,

    /// <summary>A new instance per resolve; the container disposes each one when it is disposed.</summary>
    TrackedTransient,
}

public static class Singleton
{
    /// <summary>Starts a singleton registration for <typeparamref name="TService"/>.</summary>
    public static ComponentRegistrationWithoutInstantiationSpec<TService> For<TService>() =>
        new(Lifestyle.Singleton, [typeof(TService)]);

    /// <summary>Starts a singleton registration whose one instance serves as both <typeparamref name="TService"/> and <typeparamref name="TAlso"/>.</summary>
    public static ComponentRegistrationWithoutInstantiationSpec<TService> For<TService, TAlso>() where TService : TAlso =>
        new(Lifestyle.Singleton, [typeof(TService), typeof(TAlso)]);
}

public static class TrackedTransient
{
    /// <summary>
    /// Starts a registration that creates a new <typeparamref name="TService"/> on every resolve; the
    /// container keeps the instances it created and disposes them when it is disposed.
    /// </summary>
    public static ComponentRegistrationWithoutInstantiationSpec<TService> For<TService>() =>
        new(Lifestyle.TrackedTransient, [typeof(TService)]);
}

/// <summary>A registration that still needs to be told how its instance comes about.</summary>
public sealed class ComponentRegistrationWithoutInstantiationSpec<TService>
{
    private readonly Lifestyle _lifestyle;
    private readonly Type[] _serviceTypes;
    private bool _withServiceResolver;
    private bool _allowSingletonDependent;

    internal ComponentRegistrationWithoutInstantiationSpec(Lifestyle lifestyle, Type[] serviceTypes)
    {
        _lifestyle = lifestyle;
        _serviceTypes = serviceTypes;
    }

    /// <summary>Also registers an <see cref="IServiceResolver{TComponent}"/> of this component that other components can depend on.</summary>
    public ComponentRegistrationWithoutInstantiationSpec<TService> WithServiceResolver()
    {
        _withServiceResolver = true;
        return this;
    }

    /// <summary>Lets singletons depend on this tracked transient (directly or through its service resolver).</summary>
    public ComponentRegistrationWithoutInstantiationSpec<TService> AllowSingletonDependent()
    {
        _allowSingletonDependent = true;
        return this;
    }

    /// <summary>
    /// Registers an instance made outside the container. The container hands it out but does not own it:
    /// disposing the container leaves it alone.
    /// </summary>
    public ComponentRegistration Instance(TService instance)
    {
        ArgumentNullException.ThrowIfNull(instance);
        if (_lifestyle != Lifestyle.Singleton)
            throw new InvalidOperationException($"Only a singleton can be registered as an instance; {typeof(TService).FullName} is a {_lifestyle}.");
        return Complete(instance, [], null);
    }

    internal ComponentRegistration CreatedByFactory(Type[] dependencyTypes, Func<IRootResolver, TService> factory) =>
        Complete(null, dependencyTypes, resolver => factory(resolver));

    private ComponentRegistration Complete(object? instance, Type[] dependencyTypes, Func<IRootResolver, object?>? factory) =>
        new(
            _lifestyle,
            _serviceTypes,
            instance,
            dependencyTypes,
            factory,
            _withServiceResolver ? resolver => new ServiceResolver<TService>(resolver) : null,
            _allowSingletonDependent);
}

/// <summary>A complete registration, ready to be handed to <see cref="ComponentRegistrar.Register"/>.</summary>
public sealed class ComponentRegistration
{
    internal ComponentRegistration(
        Lifestyle lifestyle,
        IReadOnlyList<Type> serviceTypes,
        object? instance,
        IReadOnlyList<Type> dependencyTypes,
        Func<IRootResolver, object?>? factory,
        Func<IRootResolver, object>? serviceResolverFactory,
        bool allowSingletonDependent)
    {
        Lifestyle = lifestyle;
        ServiceTypes = serviceTypes;
        Instance = instance;
        DependencyTypes = dependencyTypes;
        Factory = factory;
        ServiceResolverFactory = serviceResolverFactory;
        AllowSingletonDependent = allowSingletonDependent;
    }

    internal Lifestyle Lifestyle { get; }

    /// <summary>The types it is resolved as; the first is the one the instance is created as.</summary>
    internal IReadOnlyList<Type> ServiceTypes { get; }

    internal object? Instance { get; }

    internal IReadOnlyList<Type> DependencyTypes { get; }

    internal Func<IRootResolver, object?>? Factory { get; }

    internal Func<IRootResolver, object>? ServiceResolverFactory { get; }

    internal bool AllowSingletonDependent { get; }
}

internal sealed class ServiceResolver<TComponent>(IRootResolver resolver) : IServiceResolver<TComponent>
{
    public TComponent Resolve() => resolver.Resolve<TComponent>();
}
