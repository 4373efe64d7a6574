namespace InstanceControl.Windows.App.Presentation;


/// <summary>
/// Validates the bounded email format shared by all account views.
/// </summary>
/// <remarks>
/// The validator trims surrounding whitespace, rejects non-ASCII, whitespace and control
/// characters, and requires a top-level domain.
/// </remarks>
public static class AccountEmailValidator
{
    /// <summary>Maximum length of an account email.</summary>
    public const int MaximumEmailLength = 254;

    /// <summary>Maximum length of an account email local part.</summary>
    public const int MaximumLocalPartLength = 64;

    /// <summary>Maximum length of an account email domain.</summary>
    public const int MaximumDomainLength = 253;

    /// <summary>Maximum length of an email domain label.</summary>
    public const int MaximumDomainLabelLength = 63;

    /// <summary>
    /// These are the only punctuation characters accepted in the local part besides the dot, which
    /// is handled separately. Quote characters, parentheses, commas and backslashes are absent, so
    /// quoted local parts are never accepted.
    /// </summary>
    private const string AllowedLocalPunctuation = "!#$%&'*+-/=?^_`{|}~";

    /// <summary>
    /// Determines whether a raw value is acceptable for account registration or sign-in.
    /// </summary>
    /// <param name="rawValue">The value entered by the user; surrounding whitespace is not significant.</param>
    /// <returns><c>true</c> when the trimmed value satisfies the account email format; otherwise <c>false</c>.</returns>
    public static bool IsValid(string? rawValue)
    {
        // The normalized value is discarded. Callers that submit the address should use
        // TryNormalize to get the trimmed form.
        return TryNormalize(rawValue, out _);
    }

    /// <summary>
    /// Normalizes and validates a value for submission.
    /// </summary>
    /// <param name="rawValue">The value entered by the user; surrounding whitespace is removed.</param>
    /// <param name="normalized">Receives the trimmed value, or an empty string when the input is null.</param>
    /// <returns><c>true</c> for a bounded, non-empty ASCII email with a local part and a top-level-domain-qualified domain.</returns>
    public static bool TryNormalize(string? rawValue, out string normalized)
    {
        // Null becomes an empty string, so normalized is never null even on failure. All later
        // length checks apply to the trimmed text.
        normalized = rawValue?.Trim() ?? string.Empty;
        // The 254 cap is checked before any per-character scan, so an oversized input is rejected
        // without scanning it.
        if (normalized.Length > MaximumEmailLength || normalized.Length == 0)
        {
            return false;
        }

        // Any character above 0x7F rejects the value, so internationalized addresses with
        // non-ASCII local parts or domains are never accepted. Inner whitespace fails here because
        // trimming only removed the ends.
        if (normalized.Any(character => character > 0x7F || char.IsControl(character) || char.IsWhiteSpace(character)))
        {
            return false;
        }

        int separator = normalized.IndexOf('@');
        if (separator <= 0 || separator != normalized.LastIndexOf('@') || separator == normalized.Length - 1)
        {
            return false;
        }

        ReadOnlySpan<char> localPart = normalized.AsSpan(0, separator);
        ReadOnlySpan<char> domain = normalized.AsSpan(separator + 1);
        // Both length limits are checked before the character walks. With a 254 total, a
        // 64-character local part leaves at most 189 characters for the domain, so the 253 domain
        // cap can only bind indirectly.
        return localPart.Length <= MaximumLocalPartLength
            && domain.Length <= MaximumDomainLength
            && IsValidLocalPart(localPart)
            && IsValidDomain(domain);
    }

    private static bool IsValidLocalPart(ReadOnlySpan<char> localPart)
    {
        // A leading or trailing dot is rejected before the loop. The loop itself only detects
        // doubled dots.
        if (localPart.IsEmpty || localPart[0] is '.' || localPart[^1] is '.')
        {
            return false;
        }

        bool previousWasDot = false;
        foreach (char character in localPart)
        {
            if (character is '.')
            {
                // Consecutive dots, as in "a..b", are rejected.
                if (previousWasDot)
                {
                    return false;
                }

                previousWasDot = true;
                continue;
            }

            previousWasDot = false;
            if (!IsAsciiLetter(character)
                && !IsAsciiDigit(character)
                && AllowedLocalPunctuation.IndexOf(character) < 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The domain is walked label by label. The last label seen becomes the top-level domain, which
    /// must be at least 2 characters and contain a letter. For example, "b.co" passes, while
    /// "localhost", "b.c" and "b.123" fail.
    /// </summary>
    private static bool IsValidDomain(ReadOnlySpan<char> domain)
    {
        int labelCount = 0;
        int topLevelStart = 0;
        int labelStart = 0;
        while (true)
        {
            int relativeDot = domain[labelStart..].IndexOf('.');
            int labelEnd = relativeDot < 0 ? domain.Length : labelStart + relativeDot;
            ReadOnlySpan<char> label = domain[labelStart..labelEnd];
            // An empty label covers a leading dot, a trailing dot and ".." in the domain. Labels
            // may not start or end with a hyphen, and each label is limited to 63 characters.
            if (label.IsEmpty
                || label.Length > MaximumDomainLabelLength
                || label[0] is '-'
                || label[^1] is '-'
                || !IsValidDomainLabel(label))
            {
                return false;
            }

            labelCount++;
            // This is overwritten on every pass, so after the loop it holds the start of the final
            // label.
            topLevelStart = labelStart;
            if (relativeDot < 0)
            {
                break;
            }

            // The search continues after the dot. A trailing dot then yields an empty label on the
            // next pass and is rejected.
            labelStart = labelEnd + 1;
        }

        ReadOnlySpan<char> topLevelDomain = domain[topLevelStart..];
        // Requiring at least two labels excludes single-label hosts. Requiring a letter rejects an
        // all-digit final label, such as the last part of an IPv4 address.
        return labelCount >= 2 && topLevelDomain.Length >= 2 && ContainsAsciiLetter(topLevelDomain);
    }

    private static bool IsValidDomainLabel(ReadOnlySpan<char> label)
    {
        foreach (char character in label)
        {
            if (!IsAsciiLetter(character) && !IsAsciiDigit(character) && character is not '-')
            {
                return false;
            }
        }

        return true;
    }

    private static bool ContainsAsciiLetter(ReadOnlySpan<char> value)
    {
        foreach (char character in value)
        {
            if (IsAsciiLetter(character))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The ranges are explicit ASCII so that letters from other scripts never count, independent of
    /// char.IsLetter.
    /// </summary>
    private static bool IsAsciiLetter(char character) => character is >= 'a' and <= 'z' or >= 'A' and <= 'Z';

    private static bool IsAsciiDigit(char character) => character is >= '0' and <= '9';
}
