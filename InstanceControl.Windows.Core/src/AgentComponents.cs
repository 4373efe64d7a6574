/*
 * Plain data records for a discovery agent: the instance capabilities it reports as JSON, its
 * errors, protocol and restart limits, how its process is started, and the state a local bridge
 * keeps.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace InstanceControl.Windows.Core;

/// <summary>
/// Flags map to camelCase JSON names; a missing canInspect stays true, while missing export and
/// clone flags default to false.
/// </summary>
public sealed record AgentInstanceCapabilities
{
    [JsonPropertyName("canInspect")]
    public bool CanInspect { get; init; } = true;

    [JsonPropertyName("canExport")]
    public bool CanExport { get; init; }

    [JsonPropertyName("canClone")]
    public bool CanClone { get; init; }
}

public sealed record DiscoveryAgentError(string Code, string Message);

public sealed record DiscoveryAgentOptions
{
    public const int ProtocolVersion = 1;
    /// <summary>
    /// Equals 1,024 × 1,024 bytes, one mebibyte.
    /// </summary>
    public const int MaximumMessageBytes = 1_048_576;

    public int MaxRestartAttempts { get; init; } = 5;
    public TimeSpan RestartWindow { get; init; } = TimeSpan.FromMinutes(2);
    public TimeSpan InitialRestartDelay { get; init; } = TimeSpan.FromMilliseconds(250);
    public TimeSpan MaximumRestartDelay { get; init; } = TimeSpan.FromSeconds(8);
    public TimeSpan GracefulShutdownTimeout { get; init; } = TimeSpan.FromSeconds(2);
}

public sealed record AgentProcessStartInfo(
    string FileName,
    string WorkingDirectory,
    IReadOnlyList<string> Arguments,
    IReadOnlyDictionary<string, string> Environment);

public sealed record LocalBridgeState(
    IReadOnlyList<string> ScanRoots,
    AgentSnapshot? LastSnapshot,
    string? ServerVisibleFingerprint)
{
    /// <summary>
    /// A single shared instance with no scan roots, no snapshot and no fingerprint.
    /// </summary>
    public static LocalBridgeState Empty { get; } =
        new(Array.Empty<string>(), null, null);
}
