/*
 * Holds the legal review state: whether review is required, plus a separate status for the terms
 * of use and the privacy policy.
 */
using System.Text.Json.Serialization;

namespace InstanceControl.Windows.Core;

public sealed record AccountLegalReviewStatus(
	[property: JsonPropertyName("required")] bool Required,
	[property: JsonPropertyName("terms_of_use")] AccountTermsLegalReviewStatus TermsOfUse,
	[property: JsonPropertyName("privacy_policy")] AccountPrivacyLegalReviewStatus PrivacyPolicy);
