using System.Text.Json.Serialization;

namespace InstanceControl.Windows.Core;

/// <summary>
/// Current public terms and privacy versions acknowledged by the customer shell.
/// </summary>
public sealed record AccountLegalAcknowledgement
{
    /// <summary>
    /// Creates an acknowledgement for exactly the current pair of documents.
    /// </summary>
    /// <param name="documents">The current public documents.</param>
    public AccountLegalAcknowledgement(AccountLegalDocumentsResponse documents)
    {
        // Only the outer pair is checked here; the four values below are read from its two
        // documents.
        ArgumentNullException.ThrowIfNull(documents);
        // Both version and body digest are copied so that a reworded body under an unchanged
        // version no longer matches this acknowledgement.
        this.TermsVersion = documents.TermsOfUse.Version;
        this.TermsBodySha256 = documents.TermsOfUse.BodySha256;
        this.PrivacyVersion = documents.PrivacyPolicy.Version;
        this.PrivacyBodySha256 = documents.PrivacyPolicy.BodySha256;
    }

    /// <summary>
    /// The terms version that was acknowledged.
    /// </summary>
    [JsonPropertyName("terms_version")]
    public string TermsVersion { get; }

    /// <summary>
    /// Lowercase SHA-256 digest of the terms body.
    /// </summary>
    [JsonPropertyName("terms_body_sha256")]
    public string TermsBodySha256 { get; }

    /// <summary>
    /// Always true because an acknowledgement value exists only after an explicit action.
    /// </summary>
    [JsonPropertyName("terms_accepted")]
    public bool TermsAccepted => true;

    /// <summary>
    /// The privacy policy version that was reviewed.
    /// </summary>
    [JsonPropertyName("privacy_version")]
    public string PrivacyVersion { get; }

    /// <summary>
    /// Lowercase SHA-256 digest of the privacy body.
    /// </summary>
    [JsonPropertyName("privacy_body_sha256")]
    public string PrivacyBodySha256 { get; }

    /// <summary>
    /// Always true because an acknowledgement value exists only after an explicit action.
    /// </summary>
    [JsonPropertyName("privacy_acknowledged")]
    public bool PrivacyAcknowledged => true;

    /// <summary>
    /// Returns whether this explicit acknowledgement covers exactly the supplied public pair.
    /// </summary>
    /// <param name="documents">The current documents.</param>
    /// <returns>True only when every version and digest matches.</returns>
    public bool Matches(AccountLegalDocumentsResponse documents)
    {
        // String equality here is ordinal and case-sensitive, so digests must be stored in the
        // same lowercase form. A change to either document invalidates the whole acknowledgement,
        // not just that half.
        return this.TermsVersion == documents.TermsOfUse.Version &&
            this.TermsBodySha256 == documents.TermsOfUse.BodySha256 &&
            this.PrivacyVersion == documents.PrivacyPolicy.Version &&
            this.PrivacyBodySha256 == documents.PrivacyPolicy.BodySha256;
    }
}
