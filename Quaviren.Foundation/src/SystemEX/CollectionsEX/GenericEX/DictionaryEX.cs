/*
 * Dictionary helpers: Merge copies each source entry in and overwrites values for keys already
 * present, while RemoveAllBut deletes every entry whose key is not in keep.
 */
using System;
using System.Collections.Generic;
using Compze.Internals.SystemCE.CollectionsCE.GenericCE;
using Compze.Internals.SystemCE.LinqCE;

namespace Quaviren.Foundation.SystemEX.CollectionsEX.GenericEX;

internal static class DictionaryEX
{
    public static void Merge<TKey, TValue>(
        this Dictionary<TKey, TValue> @this, IDictionary<TKey, TValue> source) =>
        source.ForEach(it => @this[it.Key] = it.Value);

    public static void RemoveAllBut<TKey, TValue>(
        this Dictionary<TKey, TValue> @this, ISet<TKey> keep) =>
        @this.RemoveWhere(it => !keep.Contains(it.Key));
}
