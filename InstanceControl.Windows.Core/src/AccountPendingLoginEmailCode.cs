/*
 * Checks and cleans a six-digit email code: IsValid accepts exactly six ASCII digits and nothing
 * else, and NormalizeInput drops every other character.
 */
using System.Linq;

namespace InstanceControl.Windows.Core;

public static class AccountPendingLoginEmailCode
{
    public const int Length = 6;

    public static bool IsValid(string? value)
    {
        return value is not null
            && value.Length == Length
            && value.All(static character => character is >= '0' and <= '9');
    }

    /// <summary>
    /// Keeps the first six digits, so "12 34-5678" becomes "123456" and null becomes empty. Input
    /// with fewer digits stays short, so IsValid can still reject the result.
    /// </summary>
    public static string NormalizeInput(string? value)
    {
        return new string((value ?? string.Empty)
            .Where(static character => character is >= '0' and <= '9')
            .Take(Length)
            .ToArray());
    }
}
