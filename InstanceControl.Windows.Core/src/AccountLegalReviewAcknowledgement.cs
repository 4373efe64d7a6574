/*
 * Builds the request body that acknowledges legal documents the account has not yet accepted.
 * Create checks the fetched documents against the review status. It returns null if their versions
 * differ or nothing is pending. Otherwise it fills only the pending document's fields. Null fields
 * are left out when serialized, so the JSON holds only what is being acknowledged.
 */
using System.Text.Json.Serialization;

namespace InstanceControl.Windows.Core;

public sealed record AccountLegalReviewAcknowledgement
{
	/// <summary>
	/// Private, so instances come only from Create.
	/// </summary>
	AccountLegalReviewAcknowledgement(
		string? termsVersion,
		string? termsBodySha256,
		bool? termsAccepted,
		string? privacyVersion,
		string? privacyBodySha256,
		bool? privacyAcknowledged)
	{
		TermsVersion = termsVersion;
		TermsBodySha256 = termsBodySha256;
		TermsAccepted = termsAccepted;
		PrivacyVersion = privacyVersion;
		PrivacyBodySha256 = privacyBodySha256;
		PrivacyAcknowledged = privacyAcknowledged;
	}

	[JsonPropertyName("terms_version")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? TermsVersion { get; }

	[JsonPropertyName("terms_body_sha256")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? TermsBodySha256 { get; }

	[JsonPropertyName("terms_accepted")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public bool? TermsAccepted { get; }

	[JsonPropertyName("privacy_version")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? PrivacyVersion { get; }

	[JsonPropertyName("privacy_body_sha256")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? PrivacyBodySha256 { get; }

	[JsonPropertyName("privacy_acknowledged")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public bool? PrivacyAcknowledged { get; }

	public static AccountLegalReviewAcknowledgement? Create(
		AccountLegalDocumentsResponse documents,
		AccountLegalReviewStatus review)
	{
		ArgumentNullException.ThrowIfNull(documents);
		ArgumentNullException.ThrowIfNull(review);
		// If either document's version differs from the current version in the review, the fetched
		// text is not the one under review, so nothing is acknowledged.
		if (documents.TermsOfUse.Version != review.TermsOfUse.CurrentVersion ||
			documents.PrivacyPolicy.Version != review.PrivacyPolicy.CurrentVersion)
		{
			return null;
		}

		var needsTermsAcceptance = !review.TermsOfUse.Accepted;
		var needsPrivacyAcknowledgement = !review.PrivacyPolicy.Acknowledged;
		// Both documents are already settled, so there is nothing to send.
		if (!needsTermsAcceptance && !needsPrivacyAcknowledgement)
		{
			return null;
		}

		// Example: terms already accepted but privacy pending gives null terms fields, which are
		// omitted. The JSON then holds only privacy_version, privacy_body_sha256 and
		// privacy_acknowledged set to true.
		return new AccountLegalReviewAcknowledgement(
			needsTermsAcceptance ? documents.TermsOfUse.Version : null,
			needsTermsAcceptance ? documents.TermsOfUse.BodySha256 : null,
			needsTermsAcceptance ? true : null,
			needsPrivacyAcknowledgement ? documents.PrivacyPolicy.Version : null,
			needsPrivacyAcknowledgement ? documents.PrivacyPolicy.BodySha256 : null,
			needsPrivacyAcknowledgement ? true : null);
	}
}
