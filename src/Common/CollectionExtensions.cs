using System.Collections.Generic;

namespace Cyneno.ModulWorkshopOptimizer.Common;

internal static class CollectionExtensions
{
    /// <summary>
    /// The value at key; a new one is added first when the key is absent.
    /// </summary>
    public static TValue GetOrCreateDefault<TKey, TValue>(this Dictionary<TKey, TValue> dic, TKey key) where TKey : notnull where TValue : new()
    {
        if (!dic.TryGetValue(key, out TValue? value))
        {
            value = new TValue();
            dic[key] = value;
        }
        return value;
    }

    public static void AddIfUnique<T>(this List<T> list, T item)
    {
        if (!list.Contains(item))
            list.Add(item);
    }

    public static TValue? GetValueOrNull<TKey, TValue>(this Dictionary<TKey, TValue> dic, TKey key) where TKey : notnull where TValue : class
    {
        return dic.TryGetValue(key, out TValue? value) ? value : null;
    }
}
