// Stand-in for the Compze library's lazy value (not served): written from this tree's calls.
namespace Compze.Internals.SystemCE;

/// <summary>
/// A value created by <c>factory</c> on first read of <see cref="Value"/>; concurrent first reads create it
/// once.
/// </summary>
public sealed class LazyCE<T>(Func<T> factory)
{
    private readonly Lazy<T> _lazy = new(factory, LazyThreadSafetyMode.ExecutionAndPublication);

    public T Value => _lazy.Value;
}
