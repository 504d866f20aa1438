/*
 * Reads typed values from tool-call argument dictionaries whose values may be JsonElements or
 * plain objects.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Draderel.Domain.Tools;

public static class DictionaryExtensions
{
    public static bool TryGetProperty<T>(this Dictionary<string, object> dict, string key, out T value)
    {
        value = default!;
        if (dict.TryGetValue(key, out var obj))
        {
            if (obj is JsonElement element)
            {
                try
                {
                    // Only string, int and bool are converted from JSON. For any other T the value
                    // stays default, yet true is returned. A JSON kind that does not fit T makes
                    // its getter throw, and the catch turns that into false.
                    if (typeof(T) == typeof(string))
                        value = (T)(object)element.GetString()!;
                    else if (typeof(T) == typeof(int))
                        value = (T)(object)element.GetInt32();
                    else if (typeof(T) == typeof(bool))
                        value = (T)(object)element.GetBoolean();
                    return true;
                }
                catch { return false; }
            }
            else if (obj is T t)
            {
                value = t;
                return true;
            }
        }
        return false;
    }
}
