/*
 * Models the JSON body of an authentication session, mapping snake_case fields onto an access
 * token, a refresh token and their expiry times.
 */
using System.Text.Json.Serialization;

namespace InstanceControl.Windows.Core;

/// <summary>
/// AuthSessionResponse.
/// </summary>
public sealed record AuthSessionResponse(
    [property: JsonPropertyName("access_token")]
    string AccessToken,
    [property: JsonPropertyName("expires_at")]
    DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("refresh_token")]
    string? RefreshToken = null,
    [property: JsonPropertyName("refresh_expires_at")]
    DateTimeOffset? RefreshExpiresAt = null)
{
    /// <summary>
    /// Both timestamps use round-trip "O" format; RefreshToken shows only null or [redacted].
    /// </summary>
    public override string ToString() =>
        $"AuthSessionResponse {{ AccessToken = [redacted], ExpiresAt = {ExpiresAt:O}, RefreshToken = {(RefreshToken == null ? "null" : "[redacted]")}, RefreshExpiresAt = {RefreshExpiresAt?.ToString("O") ?? "null"} }}";
}
