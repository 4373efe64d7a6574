/*
 * Builds the JSON request bodies a client sends for account device clone transfers: decisions,
 * database write-status updates, device locking, per-device failure reports, and initializing and
 * finalizing a chunked transfer. Each record maps its properties to snake_case wire names through
 * JsonPropertyName. The optional Message and PlaintextSha256 are left out of the output when null
 * rather than sent as null. The positional records are immutable. The init request uses required
 * init-only properties, so callers must set every identifier, digest, manifest, signature and
 * fingerprint in the object initializer.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace InstanceControl.Windows.Core;

/// <summary>账户设备克隆传输操作请求体。</summary>
/// <param name="DeviceId">要操作的设备标识。</param>
/// <param name="Message">客户端提供的可选提示。</param>
public sealed record AccountDeviceCloneDecisionRequest(
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("message"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Message = null
);

/// <summary>更新账户设备克隆数据库写入状态的请求体。</summary>
/// <param name="DeviceId">要操作的设备标识。</param>
/// <param name="Status">目标数据库写入状态。</param>
/// <param name="Message">客户端提供的可选提示。</param>
public sealed record AccountDeviceCloneDatabaseStatusRequest(
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("message"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Message = null
);

/// <summary>目标端锁定克隆派发的设备请求体。</summary>
/// <param name="DeviceId">要操作的设备标识。</param>
public sealed record AccountDeviceCloneTransferDeviceRequest(
    [property: JsonPropertyName("device_id")] string DeviceId
);

/// <summary>按设备失败上报克隆传输的请求体。</summary>
/// <param name="DeviceId">要操作的设备标识。</param>
/// <param name="Message">客户端提供的可选提示。</param>
public sealed record AccountDeviceCloneTransferFailRequest(
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("message"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Message = null
);

/// <summary>兼容克隆的块式传输初始化请求体。</summary>
public sealed record AccountDeviceCloneChunkedTransferInitRequest
{
    /// <summary>要操作的设备标识。</summary>
    [JsonPropertyName("device_id")]
    public required string DeviceId
    {
        // Being required and init-only, DeviceId must appear in every initializer that compiles
        // and cannot be reassigned afterwards; the other required properties below behave the same
        // way.
        get;
        init;
    }

    /// <summary>客户端生成的块式传输标识。</summary>
    [JsonPropertyName("upload_id")]
    public required string UploadId
    {
        get;
        init;
    }

    /// <summary>载荷使用的协议版本。</summary>
    [JsonPropertyName("payload_version")]
    public required string PayloadVersion
    {
        get;
        init;
    }

    /// <summary>已提交的兼容加密载荷密文的 SHA-256 摘要。</summary>
    [JsonPropertyName("ciphertext_sha256")]
    public required string CiphertextSha256
    {
        get;
        init;
    }

    /// <summary>可选的明文摘要。</summary>
    [JsonPropertyName("plaintext_sha256")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PlaintextSha256
    {
        // When this is null, the plaintext_sha256 key is omitted entirely, so the receiver sees an
        // absent field instead of a JSON null.
        get;
        init;
    }

    /// <summary>已序列化的载荷清单。</summary>
    [JsonPropertyName("manifest")]
    public required JsonElement Manifest
    {
        // As a JsonElement, the manifest is written as nested JSON structure rather than as an
        // escaped string.
        get;
        init;
    }

    /// <summary>已序列化清单的签名。</summary>
    [JsonPropertyName("manifest_signature")]
    public required string ManifestSignature
    {
        get;
        init;
    }

    /// <summary>源端容器约束指纹。</summary>
    [JsonPropertyName("source_transfer_fingerprint")]
    public required string SourceTransferFingerprint
    {
        get;
        init;
    }

    /// <summary>目标端容器约束指纹。</summary>
    [JsonPropertyName("target_transfer_fingerprint")]
    public required string TargetTransferFingerprint
    {
        get;
        init;
    }

    /// <summary>兼容加密载荷密文的字节数。</summary>
    [JsonPropertyName("size_bytes")]
    public ulong SizeBytes
    {
        // SizeBytes is not required, so if it is omitted it stays 0 and is still written as
        // "size_bytes": 0, because no ignore condition applies.
        get;
        init;
    }

    /// <summary>传输块字节数。</summary>
    [JsonPropertyName("chunk_size_bytes")]
    public ulong ChunkSizeBytes
    {
        // ChunkSizeBytes also defaults to 0 when unset. ulong holds values past the int range, so
        // a 5,000,000,000-byte size fits.
        get;
        init;
    }
}

/// <summary>兼容克隆的块式传输授权请求体。</summary>
/// <param name="DeviceId">要操作的设备标识。</param>
public sealed record AccountDeviceCloneChunkedTransferFinalizeRequest(
    [property: JsonPropertyName("device_id")] string DeviceId
);
