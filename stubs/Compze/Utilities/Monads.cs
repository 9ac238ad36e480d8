// Stand-in for the Compze library's pipe helper (not served): written from this tree's calls.
namespace Compze.Utilities.Monads;

public static class PipeCE
{
    /// <summary>Passes the receiver to <paramref name="func"/> and returns its result.</summary>
    public static TResult Pipe<T, TResult>(this T value, Func<T, TResult> func) => func(value);
}
