// Stand-in for the Compze library's generic collection helpers (not served): written from this tree's calls.
namespace Compze.Internals.SystemCE.CollectionsCE.GenericCE;

public static class DictionaryCE
{
    /// <summary>Removes every entry that <paramref name="predicate"/> matches.</summary>
    public static void RemoveWhere<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, Func<KeyValuePair<TKey, TValue>, bool> predicate)
    {
        // The matches are collected first: a dictionary may not be changed while it is enumerated.
        foreach (var key in dictionary.Where(predicate).Select(it => it.Key).ToList())
            dictionary.Remove(key);
    }
}
