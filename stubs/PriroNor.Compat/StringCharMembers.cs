// Stand-ins for string.StartsWith(char) and string.Contains(char, StringComparison) (.NET Core 2.0+/2.1+),
// which net48 lacks.
namespace System;

public static class StringCharMembers
{
    extension(string text)
    {
        public bool StartsWith(char value) => text.Length > 0 && text[0] == value;

        public bool Contains(char value, StringComparison comparisonType) =>
            text.IndexOf(value.ToString(), comparisonType) >= 0;
    }
}
