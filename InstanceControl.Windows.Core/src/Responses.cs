/*
 * Records for JSON response bodies: account devices, each device's latest session snapshot, and
 * browser security sessions. An AccountDevice can embed its DeviceSessionResponse through Session.
 * JsonPropertyName attributes map each property to its snake_case wire name. Members marked
 * required must appear in the payload when System.Text.Json deserializes them, while all other
 * members fall back to null or their default value.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace InstanceControl.Windows.Core;

/// <summary>
/// A client-safe device projection. Never contains the platform-sensitive device id.
/// </summary>
public sealed record AccountDevice
{
    /// <summary>
    /// Because the property is required, System.Text.Json rejects a payload that lacks "id" instead
    /// of leaving it null.
    /// </summary>
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    [JsonPropertyName("display_name")]
    public required string DisplayName { get; init; }

    [JsonPropertyName("platform")]
    public required string Platform { get; init; }

    /// <summary>
    /// Optional strings stay null when the key is absent or explicitly null.
    /// </summary>
    [JsonPropertyName("app_version")]
    public string? AppVersion { get; init; }

    [JsonPropertyName("device_kind")]
    public string? DeviceKind { get; init; }

    /// <summary>
    /// The two public keys and two fingerprints are independent nullable fields, and nothing here
    /// requires them to appear together.
    /// </summary>
    [JsonPropertyName("transfer_encryption_public_key")]
    public string? TransferEncryptionPublicKey { get; init; }

    [JsonPropertyName("transfer_signing_public_key")]
    public string? TransferSigningPublicKey { get; init; }

    [JsonPropertyName("transfer_encryption_fingerprint")]
    public string? TransferEncryptionFingerprint { get; init; }

    [JsonPropertyName("transfer_signing_fingerprint")]
    public string? TransferSigningFingerprint { get; init; }

    [JsonPropertyName("last_seen_at")]
    public required DateTimeOffset LastSeenAt { get; init; }

    /// <summary>
    /// A missing "current" key deserializes as false.
    /// </summary>
    [JsonPropertyName("current")]
    public bool Current { get; init; }

    /// <summary>
    /// Null when the payload has no session, so callers must check before reading snapshot fields.
    /// </summary>
    [JsonPropertyName("session")]
    public DeviceSessionResponse? Session { get; init; }
}

/// <summary>
/// The latest safe snapshot for one device.
/// </summary>
public sealed record DeviceSessionResponse
{
    [JsonPropertyName("active")]
    public bool Active { get; init; }

    [JsonPropertyName("display_name")]
    public required string DisplayName { get; init; }

    /// <summary>
    /// Both lists are required keys, so an empty array is the way to send no instances or actions.
    /// </summary>
    [JsonPropertyName("ide_instances")]
    public required IReadOnlyList<LegacyIdeInstance> IdeInstances { get; init; }

    [JsonPropertyName("allowed_action_ids")]
    public required IReadOnlyList<string> AllowedActionIds { get; init; }

    [JsonPropertyName("status")]
    public DeviceStatus? Status { get; init; }

    /// <summary>
    /// CapturedAt and ReceivedAt are not nullable, so a missing key leaves DateTimeOffset.MinValue
    /// rather than null.
    /// </summary>
    [JsonPropertyName("captured_at")]
    public DateTimeOffset CapturedAt { get; init; }

    [JsonPropertyName("received_at")]
    public DateTimeOffset ReceivedAt { get; init; }

    [JsonPropertyName("snapshot_v1")]
    public ServerSafeSnapshotV1? SnapshotV1 { get; init; }
}

/// <summary>
/// A non-header browser session summary. Raw session tokens are never present.
/// </summary>
public sealed record AccountSecuritySession
{
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    [JsonPropertyName("current")]
    public bool Current { get; init; }

    [JsonPropertyName("state")]
    public required string State { get; init; }

    [JsonPropertyName("device_id")]
    public string? DeviceId { get; init; }

    [JsonPropertyName("platform")]
    public string? Platform { get; init; }

    [JsonPropertyName("app_version")]
    public string? AppVersion { get; init; }

    [JsonPropertyName("device_kind")]
    public string? DeviceKind { get; init; }

    [JsonPropertyName("created_at")]
    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>
    /// These nullable timestamps separate "not set" from a real time, unlike CreatedAt and
    /// AccessExpiresAt, which default to MinValue.
    /// </summary>
    [JsonPropertyName("last_refreshed_at")]
    public DateTimeOffset? LastRefreshedAt { get; init; }

    [JsonPropertyName("access_expires_at")]
    public DateTimeOffset AccessExpiresAt { get; init; }

    [JsonPropertyName("absolute_expires_at")]
    public DateTimeOffset? AbsoluteExpiresAt { get; init; }

    [JsonPropertyName("revoked_at")]
    public DateTimeOffset? RevokedAt { get; init; }

    [JsonPropertyName("ip_prefix")]
    public string? IpPrefix { get; init; }

    /// <summary>
    /// Read as a JSON number, not a string.
    /// </summary>
    [JsonPropertyName("asn")]
    public long? Asn { get; init; }

    [JsonPropertyName("country")]
    public string? Country { get; init; }

    [JsonPropertyName("user_agent")]
    public string? UserAgent { get; init; }
}
