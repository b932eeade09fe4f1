/*
 * String helpers for splitting text into lines and for comparing strings without regard to case.
 */
namespace Oblatix.ManicTime.Shared.Helpers;

public static class StringExtensions
{
    /// <summary>
    /// CRLF is listed first so a Windows line ending makes one break, not an empty line between CR
    /// and LF.
    /// </summary>
    public static string[] SplitIntoLines(this string value, StringSplitOptions options) => value.Split(["\r\n", "\n", "\r"], options);

    public static bool EqualsIgnoringCase(this string? value, string? other) => string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
}
