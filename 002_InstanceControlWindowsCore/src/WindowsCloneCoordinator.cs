using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace InstanceControl.Windows.Core;

public sealed record WindowsPreparedClone
{
    [JsonPropertyName("upload_id")]
    public required string UploadId { get; init; }

    [JsonPropertyName("payload_version")]
    public required string PayloadVersion { get; init; }

    [JsonPropertyName("ciphertext_file_path")]
    public required string CiphertextFilePath { get; init; }

    [JsonPropertyName("ciphertext_sha256")]
    public required string CiphertextSha256 { get; init; }

    [JsonPropertyName("plaintext_sha256")]
    public required string PlaintextSha256 { get; init; }

    [JsonPropertyName("manifest")]
    public required JsonElement Manifest { get; init; }

    [JsonPropertyName("manifest_signature")]
    public required string ManifestSignature { get; init; }

    [JsonPropertyName("source_transfer_fingerprint")]
    public required string SourceTransferFingerprint { get; init; }

    [JsonPropertyName("target_transfer_fingerprint")]
    public required string TargetTransferFingerprint { get; init; }

    [JsonPropertyName("size_bytes")]
    public ulong SizeBytes { get; init; }

    [JsonPropertyName("chunk_size_bytes")]
    public ulong ChunkSizeBytes { get; init; }

    [JsonPropertyName("database_transfer_status")]
    public string? DatabaseTransferStatus { get; init; }

    [JsonPropertyName("database_transfer_message")]
    public string? DatabaseTransferMessage { get; init; }
}

public sealed record WindowsCloneOperationProgress(
    string RequestId,
    WindowsCloneOperationStage Stage,
    string Message,
    double? FractionCompleted
);

public sealed record WindowsCloneState
{
    /// <summary>
    /// This shared instance has no LocalIdentity, so its IsAvailable is always false.
    /// </summary>
    public static WindowsCloneState Unavailable { get; } = new();

    public WindowsTransferPublicIdentity? LocalIdentity { get; init; }

    /// <summary>
    /// Reports true only when a local identity exists and is valid with its pairing code
    /// required; a null identity reports false.
    /// </summary>
    public bool IsAvailable => LocalIdentity?.IsValid(requirePairingCode: true) ?? false;

    /// <summary>
    /// Starts as Empty rather than a default ImmutableArray, which would throw when enumerated or
    /// counted.
    /// </summary>
    public ImmutableArray<AccountDeviceCloneRequest> Requests { get; init; } =
        ImmutableArray<AccountDeviceCloneRequest>.Empty;

    public string? BusyRequestId { get; init; }

    public WindowsCloneOperationProgress? Progress { get; init; }

    public string? Message { get; init; }
}

public sealed record WindowsCloneCoordinatorOptions
{
    /// <summary>
    /// Defaults to polling every 5 seconds, with at most 64 pending requests.
    /// </summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(5);
    public int MaximumPendingRequests { get; init; } = 64;
}
