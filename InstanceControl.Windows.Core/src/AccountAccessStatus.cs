/*
 * Maps snake_case JSON to an access-granted flag and its nested legal review status.
 */
using System.Text.Json.Serialization;

namespace InstanceControl.Windows.Core;

public sealed record AccountAccessStatus(
	[property: JsonPropertyName("access_granted")] bool AccessGranted,
	[property: JsonPropertyName("legal_review")] AccountLegalReviewStatus LegalReview);
