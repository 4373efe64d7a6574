/*
 * Gives the shape of one agent discovery snapshot for System.Text.Json to read: the snapshot's
 * metadata, its capability flags, discovery coverage, scan roots and a list of instances. Every
 * member has an explicit camelCase name, which overrides any naming policy, so the wire names stay
 * camelCase whatever serializer options are used.
 */
using System.Text.Json.Serialization;

namespace InstanceControl.Windows.Core;

/// <summary>One discovery result of the agent, as it sends it (camelCase JSON).</summary>
public sealed record AgentSnapshot(
    [property: JsonPropertyName("agentVersion")] string AgentVersion,
    [property: JsonPropertyName("generatedAt")] DateTimeOffset GeneratedAt,
    [property: JsonPropertyName("snapshotRevision")] ulong SnapshotRevision,
    [property: JsonPropertyName("fingerprint")] string Fingerprint,
    [property: JsonPropertyName("capabilities")] AgentCapabilities Capabilities,
    [property: JsonPropertyName("discovery")] AgentDiscovery Discovery,
    [property: JsonPropertyName("scanRoots")] IReadOnlyList<string> ScanRoots,
    [property: JsonPropertyName("instances")] IReadOnlyList<AgentInstance> Instances);

public sealed record AgentCapabilities(
    [property: JsonPropertyName("instanceDiscovery")] bool InstanceDiscovery,
    [property: JsonPropertyName("processInspection")] bool ProcessInspection);

public sealed record AgentDiscovery(
    [property: JsonPropertyName("coverage")] string Coverage,
    [property: JsonPropertyName("processVisibility")] string ProcessVisibility,
    [property: JsonPropertyName("sizeState")] string SizeState,
    [property: JsonPropertyName("warningCodes")] IReadOnlyList<string> WarningCodes);

/// <summary>
/// Unlike the positional records above, this record uses init properties so that omitted members
/// can keep default values.
/// </summary>
public sealed record AgentInstance
{
    /// <summary>
    /// Members marked required must appear in the JSON, and System.Text.Json fails the whole read
    /// when one is missing; nullable members simply stay null.
    /// </summary>
    [JsonPropertyName("instanceId")] public required string InstanceId { get; init; }
    [JsonPropertyName("displayName")] public string? DisplayName { get; init; }
    [JsonPropertyName("product")] public required string Product { get; init; }
    [JsonPropertyName("kind")] public required string Kind { get; init; }
    [JsonPropertyName("status")] public required string Status { get; init; }
    [JsonPropertyName("port")] public int? Port { get; init; }
    [JsonPropertyName("sizeBytes")] public long? SizeBytes { get; init; }
    [JsonPropertyName("contentFingerprint")] public string? ContentFingerprint { get; init; }
    [JsonPropertyName("snapshotRevision")] public ulong SnapshotRevision { get; init; }
    /// <summary>
    /// An instance without protocolVersion reads as protocol 1.
    /// </summary>
    [JsonPropertyName("protocolVersion")] public int ProtocolVersion { get; init; } = 1;
    /// <summary>
    /// An omitted capabilities object reads as a fresh default instead of null.
    /// </summary>
    [JsonPropertyName("capabilities")] public AgentInstanceCapabilities Capabilities { get; init; } = new();
    [JsonPropertyName("localPath")] public string? LocalPath { get; init; }
}
