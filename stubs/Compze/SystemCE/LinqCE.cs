// Stand-in for the Compze library's LINQ helpers (not served): written from this tree's calls.
namespace Compze.Internals.SystemCE.LinqCE;

public static class EnumerableCE
{
    /// <summary>Runs <paramref name="action"/> on each item, in order.</summary>
    public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
    {
        foreach (var item in source) action(item);
    }

    /// <summary>Runs <paramref name="action"/> on each item with its zero-based position, in order.</summary>
    public static void ForEach<T>(this IEnumerable<T> source, Action<T, int> action)
    {
        var index = 0;
        foreach (var item in source) action(item, index++);
    }
}
