/*
 * Canonicalizes Windows drive-letter scan paths and reduces a set of roots to the minimal
 * non-overlapping list. Normalize rejects UNC and relative paths, uppercases the drive, resolves
 * "." and "..", and rejects invalid names. NormalizeSet then drops any root already covered by
 * another root, using IsSameOrParent.
 */
using System.Text;

namespace InstanceControl.Windows.Core;

public static class ScanRootNormalizer
{
    public static IReadOnlyList<string> NormalizeSet(IEnumerable<string> roots)
    {
        ArgumentNullException.ThrowIfNull(roots);
        var result = new List<string>();
        foreach (string root in roots)
        {
            string normalized = Normalize(root);
            // If an existing root already covers this one, the new root is skipped. For example,
            // "C:\a" followed by "c:\a\b" keeps only "C:\a".
            if (result.Any(existing => IsSameOrParent(existing, normalized))) continue;
            // A new parent replaces every child already kept. For example, "C:\a\b" followed by
            // "C:\a" leaves only "C:\a".
            result.RemoveAll(existing => IsSameOrParent(normalized, existing));
            result.Add(normalized);
        }

        // Sorting makes the result the same regardless of input order, and the count limit is
        // enforced after merging.
        result.Sort(StringComparer.OrdinalIgnoreCase);
        if (result.Count > LocalBridgeStateStore.MaximumScanRoots)
            throw new ArgumentException(
                $"At most {LocalBridgeStateStore.MaximumScanRoots} scan locations are supported.",
                nameof(roots));
        return result;
    }

    public static string Normalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Any(character => char.IsControl(character) || character == '\0'))
            throw new ArgumentException("A valid Windows scan location is required.", nameof(path));

        // Only surrounding whitespace is trimmed, and forward slashes are treated as separators.
        string input = path.Trim().Replace('/', '\\');
        if (Encoding.UTF8.GetByteCount(input) > 32 * 1024)
            throw new ArgumentException("The scan location is too long.", nameof(path));

        if (input.StartsWith("\\\\", StringComparison.Ordinal))
            throw new ArgumentException("Network scan locations are disabled until a secure connector is available.", nameof(path));

        // Only "X:\" forms are accepted, so "C:", "C:foo" and "\foo" are rejected.
        if (input.Length < 3 || !char.IsAsciiLetter(input[0]) || input[1] != ':' || input[2] != '\\')
            throw new ArgumentException("A scan location must be an absolute Windows path.", nameof(path));

        string drive = $"{char.ToUpperInvariant(input[0])}:";
        // Empty segments from repeated separators are dropped, and each segment is trimmed.
        string[] components = input[3..].Split('\\', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var stack = new List<string>();
        foreach (string component in components)
        {
            if (component == ".") continue;
            if (component == "..")
            {
                // A ".." at the drive root is rejected rather than ignored. For example, "C:\.."
                // throws.
                if (stack.Count == 0) throw new ArgumentException("A scan location cannot escape its root.", nameof(path));
                stack.RemoveAt(stack.Count - 1);
                continue;
            }

            if (component.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
                throw new ArgumentException("A scan location contains invalid characters.", nameof(path));
            stack.Add(component);
        }

        // For example, "c:/Data/./x/../y" gives "C:\Data\y", and "c:\" gives "C:\".
        return stack.Count == 0 ? drive + "\\" : drive + "\\" + string.Join('\\', stack);
    }

    public static bool IsNetwork(string normalizedPath) =>
        normalizedPath.StartsWith("\\\\", StringComparison.Ordinal);

    public static bool IsSameOrParent(string candidateParent, string candidateChild)
    {
        // Both arguments are normalized again, so callers may pass raw paths, and invalid input
        // throws here.
        string parent = Normalize(candidateParent);
        string child = Normalize(candidateChild);
        if (parent.Equals(child, StringComparison.OrdinalIgnoreCase)) return true;
        // Appending the separator stops sibling prefixes from matching, so "C:\ab" is not treated
        // as inside "C:\a". A drive root already ends with "\" and is used as it is.
        string parentContainer = parent.EndsWith('\\') ? parent : parent + "\\";
        return child.StartsWith(parentContainer, StringComparison.OrdinalIgnoreCase);
    }
}
