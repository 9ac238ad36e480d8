// Stand-in for the Compze library's dependency injection (not served): written from this tree's calls.
namespace Compze.DependencyInjection.Abstractions;

/// <summary>A set of component registrations that a container builder turns into a container.</summary>
public interface IComponentRegistrar
{
    /// <summary>A new registrar of the same kind; each implementation says what it carries over.</summary>
    IComponentRegistrar Clone();
}

/// <summary>
/// Resolves one component on demand, so a component can depend on another without creating it when it
/// is itself created. Available for components registered <c>.WithServiceResolver()</c>.
/// </summary>
public interface IServiceResolver<out TComponent>
{
    /// <summary>The singleton, or for a tracked transient a new instance on each call.</summary>
    TComponent Resolve();
}

/// <summary>Resolves components from the built container by type.</summary>
public interface IRootResolver
{
    TComponent Resolve<TComponent>();

    object Resolve(Type componentType);
}

/// <summary>A built container. Disposing it disposes every component it created.</summary>
public interface IDependencyInjectionContainer : IDisposable
{
    TComponent Resolve<TComponent>();

    IRootResolver RootResolver { get; }
}
