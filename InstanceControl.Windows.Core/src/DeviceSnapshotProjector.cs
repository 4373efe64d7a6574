/*
 * Turns an agent snapshot into the device session request sent to a server, choosing between a
 * flat legacy shape and a richer snapshot-v1 shape from the capabilities the server advertises.
 * Instances are sorted by id, and each identifier, label and status passes through sanitizers that
 * trim, bound length, drop control characters and replace URL-like or path-like text. Project
 * always builds the legacy request first; in v1 mode it wraps those same fields in a v1 request
 * that adds a server-safe snapshot carrying its own SHA-256 fingerprint. It returns both requests
 * plus a lowercase hex SHA-256 over a reduced wire payload. ContainsRawLocalData is a separate
 * keyword check over serialized JSON.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace InstanceControl.Windows.Core;

public static class DeviceSnapshotProjector
{
    /// <summary>
    /// Set on legacy rows only when titles come from SafeLabel instead of the fixed fallback title.
    /// </summary>
    public const string TitleSemanticsValue = "custom_or_fallback_v1";
    public const string LegacyFallbackTitle = "Unnamed Instance";

    /// <summary>
    /// Used only for hashing here; null members are omitted, so in flat mode the null
    /// TitleSemantics and SnapshotFingerprint leave no trace in the hashed bytes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static DeviceProjection Project(
        AgentSnapshot snapshot,
        string deviceId,
        string displayName,
        DevicePlatformMetadata platformMetadata,
        IReadOnlyCollection<string> serverCapabilities,
        DateTimeOffset capturedAt,
        bool cloneSourceAvailable = false)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(platformMetadata);
        // A null capability list counts as empty, which selects flat compatibility mode and fixed
        // fallback titles; matching is ordinal, so capability names must match case exactly.
        var capabilities = serverCapabilities is null
            ? new HashSet<string>(StringComparer.Ordinal)
            : new HashSet<string>(serverCapabilities, StringComparer.Ordinal);
        var useTitles = capabilities.Contains("account_device_title_semantics_v1");
        var wireMode = capabilities.Contains("account_device_snapshot_v1")
            ? DeviceSnapshotWireMode.SnapshotV1
            : DeviceSnapshotWireMode.FlatCompatibility;

        // Ordinal ordering makes row order, and therefore the returned fingerprint, independent of
        // the order the agent listed instances.
        var orderedInstances = snapshot.Instances.OrderBy(instance => instance.InstanceId, StringComparer.Ordinal).ToArray();
        var rows = orderedInstances.Select(instance =>
        {
            var status = SafeStatus(instance.Status);
            return new LegacyIdeInstance
            {
                Id = SafeIdentifier(instance.InstanceId),
                Title = useTitles ? SafeLabel(instance.DisplayName, LegacyFallbackTitle) : LegacyFallbackTitle,
                Product = ProductLabel(instance.Product),
                ApplicationName = KindLabel(instance.Kind),
                Active = IsActive(status),
                Status = status,
                TitleSemantics = useTitles ? TitleSemanticsValue : null
            };
        }).ToArray();
        // Computed from the already normalized statuses, so the summary and each row's Active flag
        // agree.
        var summary = Summary(rows);
        var legacy = new LegacyDeviceSessionRequest
        {
            DeviceId = deviceId,
            Active = true,
            DisplayName = SafeLabel(displayName, "Windows PC"),
            IdeInstances = rows,
            AllowedActionIds = [],
            Status = new DeviceStatus(summary),
            CapturedAt = capturedAt.ToUniversalTime()
        };
        // Stays the legacy request in flat mode, where v1Instances and serverFingerprint also
        // remain null.
        object request = legacy;
        IReadOnlyList<BridgeSnapshotV1Instance>? v1Instances = null;
        string? serverFingerprint = null;
        if (wireMode == DeviceSnapshotWireMode.SnapshotV1)
        {
            var osName = SafeLabel(platformMetadata.OsName, "Windows");
            var osVersion = SafeLabel(platformMetadata.OsVersion, "unknown");
            // Architecture is capped at 32 characters instead of SafeLabel's default of 80.
            var architecture = SafeLabel(platformMetadata.Architecture, "unknown", 32);
            var agentVersion = SafeLabel(snapshot.AgentVersion, "unknown");
            // Hashes the sanitized platform fields together with the agent's own discovery
            // fingerprint, so the server sees a change when either the platform or discovery
            // result changes.
            serverFingerprint = ComputeServerSnapshotFingerprint(
                osName,
                osVersion,
                architecture,
                agentVersion,
                snapshot.Fingerprint);
            // Unlike legacy rows, v1 instances always carry the sanitized display name and pass
            // Product and Kind through raw rather than as display labels.
            v1Instances = orderedInstances.Select(instance => new BridgeSnapshotV1Instance
            {
                InstanceId = SafeIdentifier(instance.InstanceId),
                DisplayName = SafeLabel(instance.DisplayName, LegacyFallbackTitle),
                Product = instance.Product,
                Kind = instance.Kind,
                Status = SafeStatus(instance.Status),
                Port = instance.Port,
                SizeBytes = instance.SizeBytes,
                ContentFingerprint = instance.ContentFingerprint,
                SnapshotRevision = instance.SnapshotRevision,
                ProtocolVersion = instance.ProtocolVersion,
                Capabilities = new BridgeSnapshotV1InstanceCapabilities(
                    instance.Capabilities.CanInspect,
                    false,
                    cloneSourceAvailable)
            }).ToArray();
            // Copies every legacy field, so a v1 request also carries the full flat shape
            // alongside SnapshotV1.
            request = new BridgeSnapshotV1SessionRequest
            {
                DeviceId = legacy.DeviceId,
                Active = legacy.Active,
                DisplayName = legacy.DisplayName,
                IdeInstances = legacy.IdeInstances,
                AllowedActionIds = [],
                Status = legacy.Status,
                CapturedAt = legacy.CapturedAt,
                SnapshotV1 = new ServerSafeSnapshotV1
                {
                    DeviceId = deviceId,
                    OsName = osName,
                    OsVersion = osVersion,
                    Architecture = architecture,
                    GeneratedAt = snapshot.GeneratedAt,
                    AgentVersion = agentVersion,
                    SnapshotRevision = snapshot.SnapshotRevision,
                    Fingerprint = serverFingerprint,
                    Capabilities = new ServerSafeSnapshotCapabilities(
                        snapshot.Capabilities.InstanceDiscovery,
                        snapshot.Capabilities.ProcessInspection,
                        false,
                        cloneSourceAvailable,
                        false,
                        false),
                    Discovery = new ServerSafeSnapshotDiscovery
                    {
                        Coverage = snapshot.Discovery.Coverage,
                        ProcessVisibility = snapshot.Discovery.ProcessVisibility,
                        SizeState = snapshot.Discovery.SizeState,
                        WarningCodes = snapshot.Discovery.WarningCodes
                    },
                    Instances = v1Instances
                }
            };
        }

        // DeviceId and CapturedAt are left out, so two projections of the same content taken at
        // different times produce the same fingerprint; v1 detail enters only through
        // serverFingerprint.
        var wirePayload = new
        {
            SnapshotMode = wireMode,
            legacy.DisplayName,
            legacy.Active,
            legacy.IdeInstances,
            legacy.AllowedActionIds,
            legacy.Status,
            cloneSourceAvailable,
            SnapshotFingerprint = wireMode == DeviceSnapshotWireMode.SnapshotV1 ? serverFingerprint : null
        };
        // SHA-256 gives 32 bytes, which become 64 lowercase hex characters.
        var fingerprint = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(wirePayload, JsonOptions))).ToLowerInvariant();
        return new DeviceProjection(wireMode, request, legacy, fingerprint);
    }

    private static string ComputeServerSnapshotFingerprint(
        string osName,
        string osVersion,
        string architecture,
        string agentVersion,
        string discoveryFingerprint)
    {
        // Platform is fixed to "windows", so this fingerprint varies only with the sanitized
        // fields and the discovery fingerprint.
        var payload = new
        {
            Platform = "windows",
            OsName = osName,
            OsVersion = osVersion,
            Architecture = architecture,
            AgentVersion = agentVersion,
            DiscoveryFingerprint = discoveryFingerprint
        };
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions))).ToLowerInvariant();
    }

    /// <summary>
    /// The whole JSON is lowercased and searched as plain text, so a keyword anywhere, in a key or
    /// a value such as "My Password note", returns true; a null argument throws on the
    /// ToLowerInvariant call.
    /// </summary>
    public static bool ContainsRawLocalData(string json)
    {
        var lower = json.ToLowerInvariant();
        return new[] { "localpath", "local_path", "source_path", "project_root", "authorization", "access_token", "password", "private_key" }
            .Any(lower.Contains);
    }

    private static string SafeIdentifier(string value)
    {
        var id = value.Trim();
        // A bad id throws instead of falling back, so one malformed instance fails the whole
        // projection; "  abc  " passes as "abc", while an empty or 161-character id is rejected.
        if (id.Length > 160 || id.Length == 0 || id.Any(char.IsControl))
        {
            throw new ArgumentException("The agent returned an invalid instance identifier.");
        }
        return id;
    }

    /// <summary>
    /// Matching is case-insensitive after trimming, e.g. " Running " gives "running"; "available"
    /// and any unknown value such as "paused" collapse to "stopped".
    /// </summary>
    private static string SafeStatus(string value) => value.Trim().ToLowerInvariant() switch
    {
        "running" => "running",
        "starting" => "starting",
        "stopped" => "stopped",
        "ready" => "ready",
        "failed" => "failed",
        "available" => "stopped",
        _ => "stopped"
    };

    private static bool IsActive(string status) => status is "running" or "starting" or "ready";

    /// <summary>
    /// Priority is starting, then running: statuses [running, starting] give "starting"; rows that
    /// are all ready, stopped or failed give "available"; no rows give "no_ides".
    /// </summary>
    private static string Summary(IReadOnlyList<LegacyIdeInstance> rows)
    {
        if (rows.Any(row => row.Status == "starting")) return "starting";
        if (rows.Any(row => row.Status == "running")) return "running";
        return rows.Count == 0 ? "no_ides" : "available";
    }

    /// <summary>
    /// Matching is exact and case-sensitive; any other value gets the generic fallback label.
    /// </summary>
    private static string ProductLabel(string value) => value switch
    {
        "policyCenter" => "PolicyCenter",
        "claimCenter" => "ClaimCenter",
        "billingCenter" => "BillingCenter",
        "contactManager" => "ContactManager",
        "guidewireUtilities" => "Guidewire Utilities",
        _ => "Guidewire"
    };

    /// <summary>
    /// Unknown kinds fall back to "Application", the same label as "application".
    /// </summary>
    private static string KindLabel(string value) => value switch
    {
        "server" => "Server",
        "application" => "Application",
        "utilities" => "Utilities",
        _ => "Application"
    };

    private static string SafeLabel(string? value, string fallback, int maximum = 80)
    {
        // Collapses each run of whitespace, including tabs and newlines, to a single space before
        // the checks below.
        var label = Regex.Replace(value ?? string.Empty, @"\s+", " ").Trim();
        // Values that look like URLs or JDBC connection strings are replaced wholesale by the
        // fallback.
        if (label.Length == 0 || label.Contains("://", StringComparison.Ordinal) || label.StartsWith("jdbc:", StringComparison.OrdinalIgnoreCase))
        {
            label = fallback;
        }
        // Drive-letter or UNC paths are cut to their last segment, e.g. "C:\work\pc\instance"
        // becomes "instance".
        if (Regex.IsMatch(label, @"(?i)^[a-z]:[\\/]|^\\\\"))
        {
            label = label.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? fallback;
        }
        // Removes the remaining control characters that the whitespace collapse did not turn into
        // spaces.
        label = new string(label.Where(character => !char.IsControl(character)).ToArray()).Trim();
        if (label.Length == 0)
        {
            label = fallback;
        }
        // Truncates to the maximum length without adding a marker, e.g. a 100-character name keeps
        // its first 80.
        return label.Length <= maximum ? label : label[..maximum];
    }
}
