/*
 * Defines JSON contracts for a device snapshot: a top-level record carrying device, OS, agent and
 * revision details plus nested capability flags, discovery status and a list of instances.
 * System.Text.Json attributes map each property to a snake_case name. Required members must be set
 * when the object is created, while schema version, platform and warning codes have defaults.
 */
using System.Text.Json.Serialization;

namespace InstanceControl.Windows.Core;

public sealed record ServerSafeSnapshotV1
{
    [JsonPropertyName("schema_version")]
    public int SchemaVersion { get; init; } = 1;

    [JsonPropertyName("device_id")]
    public required string DeviceId { get; init; }

    [JsonPropertyName("platform")]
    public string Platform { get; init; } = "windows";

    [JsonPropertyName("os_name")]
    public required string OsName { get; init; }

    [JsonPropertyName("os_version")]
    public required string OsVersion { get; init; }

    [JsonPropertyName("architecture")]
    public required string Architecture { get; init; }

    /// <summary>
    /// Not required; if left unset it holds default(DateTimeOffset), the minimum value at zero
    /// offset.
    /// </summary>
    [JsonPropertyName("generated_at")]
    public DateTimeOffset GeneratedAt { get; init; }

    [JsonPropertyName("agent_version")]
    public required string AgentVersion { get; init; }

    /// <summary>
    /// Unsigned 64-bit, so it can never be negative; 0 if not set.
    /// </summary>
    [JsonPropertyName("snapshot_revision")]
    public ulong SnapshotRevision { get; init; }

    [JsonPropertyName("fingerprint")]
    public required string Fingerprint { get; init; }

    [JsonPropertyName("capabilities")]
    public required ServerSafeSnapshotCapabilities Capabilities { get; init; }

    [JsonPropertyName("discovery")]
    public required ServerSafeSnapshotDiscovery Discovery { get; init; }

    [JsonPropertyName("instances")]
    public required IReadOnlyList<BridgeSnapshotV1Instance> Instances { get; init; }
}

/// <summary>
/// Positional record: the property: target puts each JSON name on the generated property rather
/// than on the constructor parameter.
/// </summary>
public sealed record ServerSafeSnapshotCapabilities(
    [property: JsonPropertyName("instance_discovery")]
    bool InstanceDiscovery,

    [property: JsonPropertyName("process_inspection")]
    bool ProcessInspection,

    [property: JsonPropertyName("instance_export")]
    bool InstanceExport,

    [property: JsonPropertyName("instance_clone_source")]
    bool InstanceCloneSource,

    [property: JsonPropertyName("instance_clone_target")]
    bool InstanceCloneTarget,

    [property: JsonPropertyName("remote_commands")]
    bool RemoteCommands);

public sealed record ServerSafeSnapshotDiscovery
{
    [JsonPropertyName("coverage")]
    public required string Coverage { get; init; }

    [JsonPropertyName("process_visibility")]
    public required string ProcessVisibility { get; init; }

    [JsonPropertyName("size_state")]
    public required string SizeState { get; init; }

    /// <summary>
    /// Defaults to an empty list, so it serializes as [] rather than null when no warnings are
    /// given.
    /// </summary>
    [JsonPropertyName("warning_codes")]
    public IReadOnlyList<string> WarningCodes { get; init; } = [];
}
