// Stand-ins for members of string, char, Math, Enum and LINQ that .NET Core added and net48 lacks
// (string.Contains/Replace/IndexOf with StringComparison, char.IsAsciiDigit, Math.Clamp, Enum.GetValues<T>,
// Enumerable.Chunk, GetValueOrDefault). Called members only, written as C# 14 extension members
// so the callers' lines compile as written.
namespace System
{
    public static class NewerApiMembers
    {
        extension(string text)
        {
            public bool Contains(string value, StringComparison comparisonType) =>
                text.IndexOf(value, comparisonType) >= 0;

            public bool Contains(char value) => text.IndexOf(value) >= 0;

            public string Replace(string oldValue, string? newValue, StringComparison comparisonType)
            {
                // A null oldValue fails here on Length with a NullReferenceException, where .NET
                // throws ArgumentNullException.
                if (oldValue.Length == 0) throw new ArgumentException("The old value is empty.", nameof(oldValue));
                var result = new Text.StringBuilder();
                var start = 0;
                int index;
                while ((index = text.IndexOf(oldValue, start, comparisonType)) >= 0)
                {
                    result.Append(text, start, index - start).Append(newValue);
                    start = index + oldValue.Length;
                }
                return result.Append(text, start, text.Length - start).ToString();
            }
        }

        extension(char)
        {
            public static bool IsAsciiDigit(char c) => c >= '0' && c <= '9';
        }

        extension(Math)
        {
            // Nothing checks min against max, so these return min or max where .NET's Math.Clamp
            // throws ArgumentException.
            public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
            public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
            public static decimal Clamp(decimal value, decimal min, decimal max) => value < min ? min : value > max ? max : value;
            public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        }

        extension(Enum)
        {
            public static TEnum[] GetValues<TEnum>() where TEnum : struct, Enum => (TEnum[])Enum.GetValues(typeof(TEnum));
        }
    }
}

namespace System.Linq
{
    public static class NewerEnumerableMembers
    {
        extension<TSource>(IEnumerable<TSource> source)
        {
            public IEnumerable<TSource[]> Chunk(int size)
            {
                // Because the method is an iterator, this check waits until enumeration starts,
                // whereas .NET's Chunk throws at the call.
                if (size < 1) throw new ArgumentOutOfRangeException(nameof(size));
                var chunk = new List<TSource>(size);
                foreach (var item in source)
                {
                    chunk.Add(item);
                    if (chunk.Count == size)
                    {
                        yield return chunk.ToArray();
                        chunk.Clear();
                    }
                }
                if (chunk.Count > 0) yield return chunk.ToArray();
            }
        }
    }
}

namespace System.Collections.Generic
{
    public static class NewerCollectionMembers
    {
        extension<TKey, TValue>(IReadOnlyDictionary<TKey, TValue> dictionary)
        {
            public TValue? GetValueOrDefault(TKey key) => dictionary.TryGetValue(key, out var value) ? value : default;
        }
    }
}
