namespace Quaviren;

/// <summary>
/// The object whose construction starts the whole application graph. The bootstrapper resolves it
/// once, after the container is built, and the container owns and disposes it.
/// </summary>
internal interface IApplicationRoot;
