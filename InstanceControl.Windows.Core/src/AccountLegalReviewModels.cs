using System.Text.Json.Serialization;

namespace InstanceControl.Windows.Core;

/// <summary>
/// Authenticated, non-cacheable review status for the current terms of use.
/// </summary>
/// <param name="CurrentVersion">The server-owned current version.</param>
/// <param name="Accepted">True only when this account accepted that version.</param>
public sealed record AccountTermsLegalReviewStatus(
    [property: JsonPropertyName("current_version")]
    string CurrentVersion,
    [property: JsonPropertyName("accepted")]
    bool Accepted);

/// <summary>
/// Authenticated, non-cacheable review status for the current privacy policy.
/// </summary>
/// <param name="CurrentVersion">The server-owned current version.</param>
/// <param name="Acknowledged">True only when this account reviewed that version.</param>
public sealed record AccountPrivacyLegalReviewStatus(
    [property: JsonPropertyName("current_version")]
    string CurrentVersion,
    [property: JsonPropertyName("acknowledged")]
    bool Acknowledged);
