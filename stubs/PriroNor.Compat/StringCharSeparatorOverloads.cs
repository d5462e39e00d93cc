// Stand-ins for the .NET Core overloads of string.Split(char, StringSplitOptions) and string.Join(char, ...),
// which net48 lacks (it only has the char[] / string-separator forms).
namespace System;

public static class StringCharSeparatorOverloads
{
    extension(string text)
    {
        public string[] Split(char separator, StringSplitOptions options) => text.Split(new[] { separator }, options);
    }

    extension(string)
    {
        public static string Join<T>(char separator, IEnumerable<T> values) => string.Join(separator.ToString(), values);
    }
}
