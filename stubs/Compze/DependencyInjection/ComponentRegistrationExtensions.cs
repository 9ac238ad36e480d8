// Stand-in for the Compze library's dependency injection (not served): written from this tree's calls.
using Compze.DependencyInjection.Abstractions;

namespace Compze.DependencyInjection;

/// <summary>
/// Completes a registration with the factory that creates its instance. The factory's parameters are
/// resolved from the container by type, in order, each time it runs: registered components,
/// <see cref="IRootResolver"/>, and <see cref="IServiceResolver{TComponent}"/> of components registered
/// <c>.WithServiceResolver()</c>.
/// </summary>
public static class ComponentRegistrationExtensions
{
    public static ComponentRegistration CreatedBy<TService>(
        this ComponentRegistrationWithoutInstantiationSpec<TService> registration, Func<TService> factory) =>
        registration.CreatedByFactory([], resolver => factory());

    public static ComponentRegistration CreatedBy<TService, T1>(
        this ComponentRegistrationWithoutInstantiationSpec<TService> registration, Func<T1, TService> factory) =>
        registration.CreatedByFactory([typeof(T1)], resolver => factory(resolver.Resolve<T1>()));

    public static ComponentRegistration CreatedBy<TService, T1, T2>(
        this ComponentRegistrationWithoutInstantiationSpec<TService> registration, Func<T1, T2, TService> factory) =>
        registration.CreatedByFactory([typeof(T1), typeof(T2)], resolver => factory(resolver.Resolve<T1>(), resolver.Resolve<T2>()));

    public static ComponentRegistration CreatedBy<TService, T1, T2, T3>(
        this ComponentRegistrationWithoutInstantiationSpec<TService> registration, Func<T1, T2, T3, TService> factory) =>
        registration.CreatedByFactory([typeof(T1), typeof(T2), typeof(T3)], resolver => factory(resolver.Resolve<T1>(), resolver.Resolve<T2>(), resolver.Resolve<T3>()));

    public static ComponentRegistration CreatedBy<TService, T1, T2, T3, T4>(
        this ComponentRegistrationWithoutInstantiationSpec<TService> registration, Func<T1, T2, T3, T4, TService> factory) =>
        registration.CreatedByFactory([typeof(T1), typeof(T2), typeof(T3), typeof(T4)], resolver => factory(resolver.Resolve<T1>(), resolver.Resolve<T2>(), resolver.Resolve<T3>(), resolver.Resolve<T4>()));

    public static ComponentRegistration CreatedBy<TService, T1, T2, T3, T4, T5>(
        this ComponentRegistrationWithoutInstantiationSpec<TService> registration, Func<T1, T2, T3, T4, T5, TService> factory) =>
        registration.CreatedByFactory([typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5)], resolver => factory(resolver.Resolve<T1>(), resolver.Resolve<T2>(), resolver.Resolve<T3>(), resolver.Resolve<T4>(), resolver.Resolve<T5>()));

    public static ComponentRegistration CreatedBy<TService, T1, T2, T3, T4, T5, T6>(
        this ComponentRegistrationWithoutInstantiationSpec<TService> registration, Func<T1, T2, T3, T4, T5, T6, TService> factory) =>
        registration.CreatedByFactory([typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5), typeof(T6)], resolver => factory(resolver.Resolve<T1>(), resolver.Resolve<T2>(), resolver.Resolve<T3>(), resolver.Resolve<T4>(), resolver.Resolve<T5>(), resolver.Resolve<T6>()));

    public static ComponentRegistration CreatedBy<TService, T1, T2, T3, T4, T5, T6, T7>(
        this ComponentRegistrationWithoutInstantiationSpec<TService> registration, Func<T1, T2, T3, T4, T5, T6, T7, TService> factory) =>
        registration.CreatedByFactory([typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5), typeof(T6), typeof(T7)], resolver => factory(resolver.Resolve<T1>(), resolver.Resolve<T2>(), resolver.Resolve<T3>(), resolver.Resolve<T4>(), resolver.Resolve<T5>(), resolver.Resolve<T6>(), resolver.Resolve<T7>()));

    public static ComponentRegistration CreatedBy<TService, T1, T2, T3, T4, T5, T6, T7, T8>(
        this ComponentRegistrationWithoutInstantiationSpec<TService> registration, Func<T1, T2, T3, T4, T5, T6, T7, T8, TService> factory) =>
        registration.CreatedByFactory([typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5), typeof(T6), typeof(T7), typeof(T8)], resolver => factory(resolver.Resolve<T1>(), resolver.Resolve<T2>(), resolver.Resolve<T3>(), resolver.Resolve<T4>(), resolver.Resolve<T5>(), resolver.Resolve<T6>(), resolver.Resolve<T7>(), resolver.Resolve<T8>()));

    public static ComponentRegistration CreatedBy<TService, T1, T2, T3, T4, T5, T6, T7, T8, T9>(
        this ComponentRegistrationWithoutInstantiationSpec<TService> registration, Func<T1, T2, T3, T4, T5, T6, T7, T8, T9, TService> factory) =>
        registration.CreatedByFactory([typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5), typeof(T6), typeof(T7), typeof(T8), typeof(T9)], resolver => factory(resolver.Resolve<T1>(), resolver.Resolve<T2>(), resolver.Resolve<T3>(), resolver.Resolve<T4>(), resolver.Resolve<T5>(), resolver.Resolve<T6>(), resolver.Resolve<T7>(), resolver.Resolve<T8>(), resolver.Resolve<T9>()));

    public static ComponentRegistration CreatedBy<TService, T1, T2, T3, T4, T5, T6, T7, T8, T9, T10>(
        this ComponentRegistrationWithoutInstantiationSpec<TService> registration, Func<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, TService> factory) =>
        registration.CreatedByFactory([typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5), typeof(T6), typeof(T7), typeof(T8), typeof(T9), typeof(T10)], resolver => factory(resolver.Resolve<T1>(), resolver.Resolve<T2>(), resolver.Resolve<T3>(), resolver.Resolve<T4>(), resolver.Resolve<T5>(), resolver.Resolve<T6>(), resolver.Resolve<T7>(), resolver.Resolve<T8>(), resolver.Resolve<T9>(), resolver.Resolve<T10>()));

    public static ComponentRegistration CreatedBy<TService, T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11>(
        this ComponentRegistrationWithoutInstantiationSpec<TService> registration, Func<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, TService> factory) =>
        registration.CreatedByFactory([typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5), typeof(T6), typeof(T7), typeof(T8), typeof(T9), typeof(T10), typeof(T11)], resolver => factory(resolver.Resolve<T1>(), resolver.Resolve<T2>(), resolver.Resolve<T3>(), resolver.Resolve<T4>(), resolver.Resolve<T5>(), resolver.Resolve<T6>(), resolver.Resolve<T7>(), resolver.Resolve<T8>(), resolver.Resolve<T9>(), resolver.Resolve<T10>(), resolver.Resolve<T11>()));

    public static ComponentRegistration CreatedBy<TService, T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12>(
        this ComponentRegistrationWithoutInstantiationSpec<TService> registration, Func<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, TService> factory) =>
        registration.CreatedByFactory([typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5), typeof(T6), typeof(T7), typeof(T8), typeof(T9), typeof(T10), typeof(T11), typeof(T12)], resolver => factory(resolver.Resolve<T1>(), resolver.Resolve<T2>(), resolver.Resolve<T3>(), resolver.Resolve<T4>(), resolver.Resolve<T5>(), resolver.Resolve<T6>(), resolver.Resolve<T7>(), resolver.Resolve<T8>(), resolver.Resolve<T9>(), resolver.Resolve<T10>(), resolver.Resolve<T11>(), resolver.Resolve<T12>()));

    public static ComponentRegistration CreatedBy<TService, T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13>(
        this ComponentRegistrationWithoutInstantiationSpec<TService> registration, Func<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, TService> factory) =>
        registration.CreatedByFactory([typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5), typeof(T6), typeof(T7), typeof(T8), typeof(T9), typeof(T10), typeof(T11), typeof(T12), typeof(T13)], resolver => factory(resolver.Resolve<T1>(), resolver.Resolve<T2>(), resolver.Resolve<T3>(), resolver.Resolve<T4>(), resolver.Resolve<T5>(), resolver.Resolve<T6>(), resolver.Resolve<T7>(), resolver.Resolve<T8>(), resolver.Resolve<T9>(), resolver.Resolve<T10>(), resolver.Resolve<T11>(), resolver.Resolve<T12>(), resolver.Resolve<T13>()));

    public static ComponentRegistration CreatedBy<TService, T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14>(
        this ComponentRegistrationWithoutInstantiationSpec<TService> registration, Func<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, TService> factory) =>
        registration.CreatedByFactory([typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5), typeof(T6), typeof(T7), typeof(T8), typeof(T9), typeof(T10), typeof(T11), typeof(T12), typeof(T13), typeof(T14)], resolver => factory(resolver.Resolve<T1>(), resolver.Resolve<T2>(), resolver.Resolve<T3>(), resolver.Resolve<T4>(), resolver.Resolve<T5>(), resolver.Resolve<T6>(), resolver.Resolve<T7>(), resolver.Resolve<T8>(), resolver.Resolve<T9>(), resolver.Resolve<T10>(), resolver.Resolve<T11>(), resolver.Resolve<T12>(), resolver.Resolve<T13>(), resolver.Resolve<T14>()));

    public static ComponentRegistration CreatedBy<TService, T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15>(
        this ComponentRegistrationWithoutInstantiationSpec<TService> registration, Func<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15, TService> factory) =>
        registration.CreatedByFactory([typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5), typeof(T6), typeof(T7), typeof(T8), typeof(T9), typeof(T10), typeof(T11), typeof(T12), typeof(T13), typeof(T14), typeof(T15)], resolver => factory(resolver.Resolve<T1>(), resolver.Resolve<T2>(), resolver.Resolve<T3>(), resolver.Resolve<T4>(), resolver.Resolve<T5>(), resolver.Resolve<T6>(), resolver.Resolve<T7>(), resolver.Resolve<T8>(), resolver.Resolve<T9>(), resolver.Resolve<T10>(), resolver.Resolve<T11>(), resolver.Resolve<T12>(), resolver.Resolve<T13>(), resolver.Resolve<T14>(), resolver.Resolve<T15>()));

    public static ComponentRegistration CreatedBy<TService, T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15, T16>(
        this ComponentRegistrationWithoutInstantiationSpec<TService> registration, Func<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15, T16, TService> factory) =>
        registration.CreatedByFactory([typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5), typeof(T6), typeof(T7), typeof(T8), typeof(T9), typeof(T10), typeof(T11), typeof(T12), typeof(T13), typeof(T14), typeof(T15), typeof(T16)], resolver => factory(resolver.Resolve<T1>(), resolver.Resolve<T2>(), resolver.Resolve<T3>(), resolver.Resolve<T4>(), resolver.Resolve<T5>(), resolver.Resolve<T6>(), resolver.Resolve<T7>(), resolver.Resolve<T8>(), resolver.Resolve<T9>(), resolver.Resolve<T10>(), resolver.Resolve<T11>(), resolver.Resolve<T12>(), resolver.Resolve<T13>(), resolver.Resolve<T14>(), resolver.Resolve<T15>(), resolver.Resolve<T16>()));
}
