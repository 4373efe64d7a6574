/*
 * Defines immutable JSON models for a pair of legal documents, where every constructor validates
 * its input and throws ArgumentException instead of producing a partially valid object. The
 * document constructor checks title, version, URL, hash and Markdown body in turn, then recomputes
 * the body's SHA-256 and requires it to equal the supplied hash. The response type accepts two
 * already validated documents, ties each to its expected title and URL, and derives a combined
 * identity from both versions and hashes. Deserialization runs through the [JsonConstructor]
 * constructors, so parsed data passes the same checks.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Text.Json.Serialization;

namespace InstanceControl.Windows.Core;

public sealed class AccountLegalDocumentMetadata
{
    /// <summary>
    /// This limits the body's UTF-8 byte length, not its character count; for example, 30,000
    /// three-byte characters (90,000 bytes) are rejected.
    /// </summary>
    public const int MaximumBodyBytes = 65_536;

    [JsonConstructor]
    public AccountLegalDocumentMetadata(
        string title,
        string version,
        string url,
        string bodySha256,
        string bodyMarkdown)
    {
        ValidateTitle(title);
        ValidateVersion(version);
        ValidateCanonicalUrl(url);
        ValidateHash(bodySha256);
        ValidateBody(bodyMarkdown);
        // ValidateHash has already limited the hash to lowercase hex, which matches the lowercase
        // output of Sha256, so an ordinal comparison is enough.
        if (!Sha256(bodyMarkdown).Equals(bodySha256, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The legal document body does not match its SHA-256 identity.",
                nameof(bodySha256));
        }

        // Properties are assigned only after every check passes, so no instance exists with an
        // unvalidated value.
        Title = title;
        Version = version;
        Url = url;
        BodySha256 = bodySha256;
        BodyMarkdown = bodyMarkdown;
    }

    [JsonPropertyName("title")]
    public string Title { get; }

    [JsonPropertyName("version")]
    public string Version { get; }

    [JsonPropertyName("url")]
    public string Url { get; }

    [JsonPropertyName("body_sha256")]
    public string BodySha256 { get; }

    [JsonPropertyName("body_markdown")]
    public string BodyMarkdown { get; }

    /// <summary>
    /// Hashes the UTF-8 bytes of the text and returns 64 lowercase hex characters; the body "a\n",
    /// for instance, is hashed as the two bytes 0x61 0x0A.
    /// </summary>
    public static string Sha256(string bodyMarkdown)
    {
        return Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                Encoding.UTF8.GetBytes(bodyMarkdown))).ToLowerInvariant();
    }

    /// <summary>
    /// Accepts 1 to 64 characters: an ASCII letter or digit first, then letters, digits, '.', '_'
    /// or '-'. "1.0-rc_2" passes, while ".1", "1 0" or null throws.
    /// </summary>
    public static void ValidateVersion(string value)
    {
        if (string.IsNullOrEmpty(value)
            || value.Length > 64
            || !IsAsciiLetterOrDigit(value[0])
            || value.Skip(1).Any(character => !IsAsciiLetterOrDigit(character)
                && character is not '.' and not '_' and not '-'))
        {
            throw new ArgumentException("The legal document version is invalid.", nameof(value));
        }
    }

    public static void ValidateHash(string value)
    {
        if (value is null
            || value.Length != 64
            || value.Any(character => character is not (>= '0' and <= '9' or >= 'a' and <= 'f')))
        {
            throw new ArgumentException("The legal document SHA-256 is invalid.", nameof(value));
        }
    }

    /// <summary>
    /// Requires an absolute HTTPS URL on one fixed host with the default port, no user info, query
    /// or fragment, and a path beginning with /instance-control/. The host comparison ignores case
    /// and the path comparison does not.
    /// </summary>
    public static void ValidateCanonicalUrl(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || !uri.Host.Equals("solnetia.com", StringComparison.OrdinalIgnoreCase)
            || !uri.IsDefaultPort
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment)
            || !uri.AbsolutePath.StartsWith("/instance-control/", StringComparison.Ordinal))
        {
            throw new ArgumentException("The legal document URL is invalid.", nameof(value));
        }
    }

    public static void ValidateBody(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // An empty string encodes to 0 bytes and fails the length test, so the value[0] check
        // after it is only reached for non-empty input.
        var utf8 = Encoding.UTF8.GetBytes(value);
        if (utf8.Length is < 1 or > MaximumBodyBytes
            || value[0] == '\uFEFF'
            || value.Contains('\r', StringComparison.Ordinal)
            || !value.EndsWith('\n')
            || value.EndsWith("\n\n", StringComparison.Ordinal)
            || value.Contains('<', StringComparison.Ordinal)
            || value.Contains("![", StringComparison.Ordinal)
            || value.Contains("http://", StringComparison.OrdinalIgnoreCase)
            || value.Any(character => char.IsControl(character)
                && character is not '\n' and not '\t')
            || Regex.IsMatch(value, @"(?m)^[\t ]{0,3}\[[^\]\r\n]+\]:[\t ]*"))
        {
            throw new ArgumentException("The legal document body is invalid.", nameof(value));
        }

        var searchStart = 0;
        while ((searchStart = value.IndexOf("](", searchStart, StringComparison.Ordinal))
               >= 0)
        {
            var targetStart = searchStart + "](".Length;
            var targetEnd = value.IndexOf(')', targetStart);
            if (targetEnd < 0)
            {
                throw new ArgumentException(
                    "The legal document contains an incomplete link.",
                    nameof(value));
            }

            ValidateMarkdownLink(value[targetStart..targetEnd]);
            // Resuming after the closing parenthesis moves the search forward, so the loop ends
            // after the last link.
            searchStart = targetEnd + 1;
        }
    }

    private static void ValidateTitle(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var bytes = Encoding.UTF8.GetByteCount(value);
        // The title must be 1 to 80 UTF-8 bytes long, with no leading or trailing whitespace and
        // no control characters.
        if (bytes is < 1 or > 80 || value != value.Trim() || value.Any(char.IsControl))
        {
            throw new ArgumentException("The legal document title is invalid.", nameof(value));
        }
    }

    /// <summary>
    /// Allows only HTTPS targets with a host and no user info, or mailto targets with a host, no
    /// query or fragment, and text after the scheme that has an '@' and no '/'. Relative paths and
    /// every other scheme throw.
    /// </summary>
    private static void ValidateMarkdownLink(string target)
    {
        if (string.IsNullOrEmpty(target)
            || target.Any(character => char.IsWhiteSpace(character) || char.IsControl(character))
            || !Uri.TryCreate(target, UriKind.Absolute, out var uri))
        {
            throw new ArgumentException(
                "The legal document contains an unsafe link.",
                nameof(target));
        }

        var safeHttps = uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrEmpty(uri.Host)
            && string.IsNullOrEmpty(uri.UserInfo);
        var safeMailto = uri.Scheme.Equals(Uri.UriSchemeMailto, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrEmpty(uri.Host)
            && string.IsNullOrEmpty(uri.Query)
            && string.IsNullOrEmpty(uri.Fragment)
            && uri.OriginalString["mailto:".Length..].Contains('@')
            && !uri.OriginalString["mailto:".Length..].Contains('/');
        if (!safeHttps && !safeMailto)
        {
            throw new ArgumentException(
                "The legal document contains an unsafe link.",
                nameof(target));
        }
    }

    private static bool IsAsciiLetterOrDigit(char value)
    {
        return value is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9');
    }
}

/// <summary>
/// Pairs the two documents and checks each one's exact title and URL, so swapped or mislabelled
/// documents are rejected.
/// </summary>
public sealed class AccountLegalDocumentsResponse
{
    [JsonConstructor]
    public AccountLegalDocumentsResponse(
        AccountLegalDocumentMetadata termsOfUse,
        AccountLegalDocumentMetadata privacyPolicy)
    {
        ArgumentNullException.ThrowIfNull(termsOfUse);
        ArgumentNullException.ThrowIfNull(privacyPolicy);
        if (!termsOfUse.Title.Equals("Terms of Use", StringComparison.Ordinal)
            || !termsOfUse.Url.Equals(
                "https://solnetia.com/instance-control/terms/", StringComparison.Ordinal)
            || !privacyPolicy.Title.Equals("Privacy Policy", StringComparison.Ordinal)
            || !privacyPolicy.Url.Equals(
                "https://solnetia.com/instance-control/privacy/", StringComparison.Ordinal))
        {
            throw new ArgumentException("The legal documents do not match their document kinds.");
        }

        TermsOfUse = termsOfUse;
        PrivacyPolicy = privacyPolicy;
    }

    [JsonPropertyName("terms_of_use")]
    public AccountLegalDocumentMetadata TermsOfUse { get; }

    [JsonPropertyName("privacy_policy")]
    public AccountLegalDocumentMetadata PrivacyPolicy { get; }

    /// <summary>
    /// Excluded from JSON. It joins both versions and hashes with '|', so a change to either
    /// document's version or body changes the value. Neither field can contain '|', which keeps the
    /// joined form unambiguous.
    /// </summary>
    [JsonIgnore]
    public string Identity => string.Join(
        "|",
        TermsOfUse.Version,
        TermsOfUse.BodySha256,
        PrivacyPolicy.Version,
        PrivacyPolicy.BodySha256);
}
