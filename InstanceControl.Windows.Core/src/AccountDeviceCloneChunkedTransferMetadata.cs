/*
 * Holds server-reported metadata for a chunked clone payload upload and checks it against the init
 * request that started that upload. IsValidFor compares identifiers case-insensitively and hashes
 * and sizes exactly, enforces size and chunk bounds, and requires the received counters to fit the
 * chunk layout. A separate record carries clone worker progress with optional byte, file and
 * percent figures.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace InstanceControl.Windows.Core;

public sealed record AccountDeviceCloneChunkedTransferMetadata
{
    /// <summary>
    /// Bounds in bytes: payload up to 512 GiB (2^39), chunks between 1 MiB and 8 MiB.
    /// </summary>
    public const ulong MaximumPayloadSizeBytes = 549_755_813_888;
    public const ulong MinimumChunkSizeBytes = 1_048_576;
    public const ulong MaximumChunkSizeBytes = 8_388_608;

    [JsonPropertyName("clone_request_id")] public required string CloneRequestId { get; init; }
    [JsonPropertyName("upload_id")] public required string UploadId { get; init; }
    [JsonPropertyName("source_device_id")] public required string SourceDeviceId { get; init; }
    [JsonPropertyName("target_device_id")] public required string TargetDeviceId { get; init; }
    [JsonPropertyName("payload_version")] public required string PayloadVersion { get; init; }
    [JsonPropertyName("ciphertext_sha256")] public required string CiphertextSha256 { get; init; }
    [JsonPropertyName("plaintext_sha256")] public string? PlaintextSha256 { get; init; }
    [JsonPropertyName("manifest")] public required JsonElement Manifest { get; init; }
    [JsonPropertyName("manifest_signature")] public required string ManifestSignature { get; init; }
    [JsonPropertyName("source_transfer_fingerprint")] public required string SourceTransferFingerprint { get; init; }
    [JsonPropertyName("target_transfer_fingerprint")] public required string TargetTransferFingerprint { get; init; }
    [JsonPropertyName("size_bytes")] public ulong SizeBytes { get; init; }
    [JsonPropertyName("chunk_size_bytes")] public ulong ChunkSizeBytes { get; init; }
    [JsonPropertyName("chunk_count")] public ulong ChunkCount { get; init; }
    [JsonPropertyName("received_size_bytes")] public ulong ReceivedSizeBytes { get; init; }
    [JsonPropertyName("received_chunk_count")] public ulong ReceivedChunkCount { get; init; }
    [JsonPropertyName("status")] public required string Status { get; init; }

    public bool IsValidFor(
        string cloneRequestId,
        AccountDeviceCloneChunkedTransferInitRequest request)
    {
        // The order of the checks matters: zero sizes and out-of-range chunk sizes are rejected
        // before the ChunkCount check, so SizeBytes - 1 cannot underflow and the division cannot
        // be by zero. ChunkCount must equal the ceiling of size over chunk size; for example, 10
        // MiB in 4 MiB chunks gives 1 + 10485759 / 4194304 = 3.
        bool invalid = !CloneRequestId.Equals(cloneRequestId, StringComparison.OrdinalIgnoreCase)
                       || !UploadId.Equals(request.UploadId, StringComparison.OrdinalIgnoreCase)
                       || !SourceDeviceId.Equals(request.DeviceId, StringComparison.OrdinalIgnoreCase)
                       || PayloadVersion != "clone-v2"
                       || PayloadVersion != request.PayloadVersion
                       || CiphertextSha256 != request.CiphertextSha256
                       || SizeBytes != request.SizeBytes
                       || ChunkSizeBytes != request.ChunkSizeBytes
                       || SizeBytes is 0 or > MaximumPayloadSizeBytes
                       || ChunkSizeBytes is < MinimumChunkSizeBytes or > MaximumChunkSizeBytes
                       || ChunkCount != 1 + ((SizeBytes - 1) / ChunkSizeBytes)
                       || ReceivedChunkCount > ChunkCount
                       || ReceivedSizeBytes > SizeBytes
                       || Status is not "uploading" and not "ready";
        if (invalid)
        {
            return false;
        }
        // The last chunk may be short, so the byte total is capped at SizeBytes: three 4 MiB
        // chunks of a 10 MiB payload give min(10 MiB, 12 MiB) = 10 MiB.
        ulong expectedReceivedSizeBytes = Math.Min(SizeBytes, ReceivedChunkCount * ChunkSizeBytes);
        // "ready" is accepted only once every chunk and every byte has been received.
        return ReceivedSizeBytes == expectedReceivedSizeBytes
               && (Status != "ready"
                   || (ReceivedChunkCount == ChunkCount && ReceivedSizeBytes == SizeBytes));
    }
}
/// <summary>
/// Null fields mean that figure is not reported for the current phase.
/// </summary>
public sealed record WindowsCloneWorkerProgress(string Phase, string Message, ulong? CurrentBytes, ulong? TotalBytes, int? CurrentFiles, int? TotalFiles, int? Percent);
