// Stand-in for KeyValuePair<TKey, TValue>.Deconstruct (.NET Core 2.0+), which net48 lacks:
// lets `var (key, value) = pair` compile as written.
namespace System.Collections.Generic;

public static class KeyValuePairDeconstruct
{
    public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
    {
        key = pair.Key;
        value = pair.Value;
    }
}
