/*
 * String helpers: Binary returns its input unchanged, and IsDigits rejects null, empty or any
 * non-ASCII-digit text.
 */
namespace Lanverex.Application.Abstractions;

public static class SqlText
{
    public static string Binary(string value) => value;

    public static bool IsDigits(string value)
        => !string.IsNullOrEmpty(value) && value.All(char.IsAsciiDigit);
}
