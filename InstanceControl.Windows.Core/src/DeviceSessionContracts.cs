/*
 * Data contracts for the session body sent to the account service, written by System.Text.Json
 * under explicit snake_case names. LegacyDeviceSessionRequest is the flat body, with its instances
 * under ide_instances. BridgeSnapshotV1SessionRequest extends it with a snapshot_v1 block, so a
 * snapshot-v1 body still holds every flat field. DeviceProjection pairs the wire mode with the
 * body to send, its flat part and a fingerprint.
 */
using System.Text.Json.Serialization;

namespace InstanceControl.Windows.Core;

/// <summary>Operating system facts of this device that the snapshot-v1 body carries.</summary>
public sealed record DevicePlatformMetadata(string OsName, string OsVersion, string Architecture);

/// <summary>
/// The body to publish (<see cref="Request"/>, a <see cref="BridgeSnapshotV1SessionRequest"/> in
/// snapshot-v1 mode), its flat part, and the change-detection fingerprint.
/// </summary>
public sealed record DeviceProjection(
    DeviceSnapshotWireMode WireMode,
    object Request,
    LegacyDeviceSessionRequest LegacyProjection,
    string Fingerprint);

/// <summary>
/// One instance in the flat body. The required members must be set when it is created.
/// </summary>
public sealed record LegacyIdeInstance
{
    [JsonPropertyName("id")] public required string Id { get; init; }
    [JsonPropertyName("title")] public required string Title { get; init; }
    [JsonPropertyName("product")] public required string Product { get; init; }
    [JsonPropertyName("application_name")] public required string ApplicationName { get; init; }
    [JsonPropertyName("active")] public bool Active { get; init; }
    [JsonPropertyName("status")] public required string Status { get; init; }

    /// <summary>
    /// Left out of the JSON when null rather than written as null.
    /// </summary>
    [JsonPropertyName("title_semantics")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TitleSemantics { get; init; }
}

/// <summary>
/// Written as a nested object, for example {"summary": "..."}.
/// </summary>
public sealed record DeviceStatus([property: JsonPropertyName("summary")] string Summary);

/// <summary>The flat session body that every service version accepts.</summary>
public record LegacyDeviceSessionRequest
{
    [JsonPropertyName("device_id")] public required string DeviceId { get; init; }
    [JsonPropertyName("active")] public bool Active { get; init; }
    [JsonPropertyName("display_name")] public required string DisplayName { get; init; }
    [JsonPropertyName("ide_instances")] public required IReadOnlyList<LegacyIdeInstance> IdeInstances { get; init; }
    [JsonPropertyName("allowed_action_ids")] public required IReadOnlyList<string> AllowedActionIds { get; init; }
    [JsonPropertyName("status")] public required DeviceStatus Status { get; init; }
    [JsonPropertyName("captured_at")] public DateTimeOffset CapturedAt { get; init; }
}

/// <summary>The flat body plus the snapshot-v1 block.</summary>
public sealed record BridgeSnapshotV1SessionRequest : LegacyDeviceSessionRequest
{
    /// <summary>
    /// System.Text.Json writes this derived member only when the value is serialized as this type
    /// or as object, as DeviceProjection.Request declares it.
    /// </summary>
    [JsonPropertyName("snapshot_v1")] public required ServerSafeSnapshotV1 SnapshotV1 { get; init; }
}

/// <summary>
/// Mirrors the app's instance state except LocalPath, which has no field here, so local paths are
/// not part of this block.
/// </summary>
public sealed record BridgeSnapshotV1Instance
{
    [JsonPropertyName("instance_id")] public required string InstanceId { get; init; }
    [JsonPropertyName("display_name")] public required string DisplayName { get; init; }
    [JsonPropertyName("product")] public required string Product { get; init; }
    [JsonPropertyName("kind")] public required string Kind { get; init; }
    [JsonPropertyName("status")] public required string Status { get; init; }
    [JsonPropertyName("port")] public int? Port { get; init; }
    [JsonPropertyName("size_bytes")] public long? SizeBytes { get; init; }
    [JsonPropertyName("content_fingerprint")] public string? ContentFingerprint { get; init; }
    /// <summary>
    /// Unsigned 64-bit, so it cannot carry a negative revision.
    /// </summary>
    [JsonPropertyName("snapshot_revision")] public ulong SnapshotRevision { get; init; }
    [JsonPropertyName("protocol_version")] public int ProtocolVersion { get; init; }
    [JsonPropertyName("capabilities")] public required BridgeSnapshotV1InstanceCapabilities Capabilities { get; init; }
}

public sealed record BridgeSnapshotV1InstanceCapabilities(
    [property: JsonPropertyName("can_inspect")] bool CanInspect,
    [property: JsonPropertyName("can_export")] bool CanExport,
    [property: JsonPropertyName("can_clone")] bool CanClone);
