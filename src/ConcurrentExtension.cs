/*
 * Reads a value from a concurrent dictionary, or adds one made by the factory, or default when the
 * factory is null.
 */
using System;
using System.Collections.Concurrent;

public static class ConcurrentExtension
{
    public static void TryGetValueOrSetUseFunc<K, V>(this ConcurrentDictionary<K, V> dic, K key, out V value, Func<V>? createDefault)
    {
        if (!dic.TryGetValue(key, out value))
        {
            value = createDefault != null ? createDefault() : default;
            if (!dic.TryAdd(key, value))
            {
                // Another thread added the key first, so the retry reads that thread's stored
                // value.
                TryGetValueOrSetUseFunc(dic, key, out value, createDefault);
            }
        }
    }
}
