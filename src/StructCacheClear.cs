/*
 * Keeps, for each type T, one boxed object per distinct value, so equal values share a single box.
 * ClearAllCache empties every cache created so far.
 */
using System;
using System.Collections.Concurrent;

public static class StructCacheClear
{
    static event Action ClearAll;

    public static void ClearAllCache()
    {
        ClearAll?.Invoke();
    }

    internal static class StructCacheObj<T>
    {
        static readonly ConcurrentDictionary<T, object> Cache;
        static StructCacheObj()
        {
            Cache = new ConcurrentDictionary<T, object>();
            // Runs once per T, so each closed generic cache registers itself with ClearAll.
            ClearAll += Cache.Clear;
        }
        public static object GetOrCreateObj(T value)
        {
            if (!Cache.TryGetValue(value, out var v))
            {
                v = value;
                if (!Cache.TryAdd(value, v))
                {
                    Cache.TryGetValue(value, out v);
                }
            }
            return v;
        }
    }
}
