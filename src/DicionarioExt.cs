/*
 * Removes every dictionary entry whose value matches the predicate. The keys are collected first
 * because a Dictionary cannot be changed while it is being enumerated, and the list is only
 * created when some value matches.
 */
using System;
using System.Collections.Generic;

namespace FMKitSwitcher;

internal static class DicionarioExt
{
    internal static void RemoveAll<K, V>(this Dictionary<K, V> d, Func<V, bool> pred)
    {
        List<K> rem = null;
        foreach (var kv in d)
        {
            if (pred(kv.Value))
            {
                (rem ??= new List<K>()).Add(kv.Key);
            }
        }
        if (rem != null)
        {
            foreach (var k in rem)
            {
                d.Remove(k);
            }
        }
    }
}
