// Stand-in for the Compze library's tevent marker (not served): written from this tree's calls.
namespace Compze.Abstractions.Tessaging.Public;

/// <summary>
/// Marks a type as an event ("tevent") that a <see cref="Compze.Teventive.IMutableTeventDispatcher{TEventInterface}"/>
/// can dispatch. Declaring this namespace also declares the bare <c>Compze.Abstractions</c> namespace that
/// some callers import.
/// </summary>
public interface ITevent;
