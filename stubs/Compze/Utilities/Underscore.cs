// Stand-in for the Compze library's underscore helper (not served): written from this tree's calls.
namespace Compze.Underscore;

public static class UnderscoreCE
{
    /// <summary>Discards the receiver and returns <paramref name="result"/>, so a call can end an expression chain with another value.</summary>
    public static TResult __<TIgnored, TResult>(this TIgnored ignored, TResult result) => result;
}
