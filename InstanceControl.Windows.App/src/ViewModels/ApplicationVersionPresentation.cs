/*
 * Removes a trailing " (…)" build stamp of exactly 14 digits from a version string so users see
 * only the version; any other input is returned trimmed but otherwise unchanged.
 */
using System;

namespace InstanceControl.Windows.App.ViewModels;

internal static class ApplicationVersionPresentation
{
    internal static string UserFacingVersion(string rawValue)
    {
        var value = rawValue?.Trim();
        if (string.IsNullOrEmpty(value) || !value.EndsWith(')'))
        {
            return value;
        }

        var buildStart = value.LastIndexOf(" (", StringComparison.Ordinal);
        // The span skips " (" and the closing ')'; e.g. "1.4.2 (12345678901234)" yields "1.4.2",
        // while a stamp with nothing before it is kept whole.
        if (buildStart <= 0 || !IsTimestampBuild(value.AsSpan(buildStart + 2, value.Length - buildStart - 3)))
        {
            return value;
        }

        var version = value[..buildStart].TrimEnd();
        return version.Length == 0 ? value : version;
    }

    private static bool IsTimestampBuild(ReadOnlySpan<char> value)
    {
        if (value.Length != 14)
        {
            return false;
        }

        foreach (var character in value)
        {
            if (character is < '0' or > '9')
            {
                return false;
            }
        }

        return true;
    }
}
