using System.Text.Json;
using System.Text.Json.Serialization;

namespace InstanceControl.Windows.Core;

/// <summary>块式传输元数据响应体。</summary>
/// <param name="Payload">兼容克隆的块式传输返回的传输元数据。</param>
public sealed record AccountDeviceCloneChunkedTransferMetadataResponse(
    [property: JsonPropertyName("payload")] AccountDeviceCloneChunkedTransferMetadata Payload
);
