/*
 * Wraps the account service's clone endpoints as typed calls. These cover registering a device's
 * transfer identity, listing and deciding clone requests, and a chunked upload made of init,
 * per-chunk PUT and finalize. They also report a transfer failure or a database status. Each call
 * builds a path under the device route or the clone-request route and goes through the class's
 * shared send and read helpers.
 */
using System.Net.Http.Headers;

namespace InstanceControl.Windows.Core;

/// <summary>The account service's clone calls: transfer identity, requests, decisions and the chunked upload.</summary>
public sealed partial class AccountApiClient
{
    public async Task<AccountDevice> RegisterTransferIdentityAsync(string deviceId, WindowsTransferPublicIdentity identity, CancellationToken cancellationToken)
    {
        // PUT of the identity body, which returns the updated device record.
        using var response = await SendAsync(HttpMethod.Put, DevicePath(deviceId) + "/transfer-identity", identity, cancellationToken);
        return await ReadAsync<AccountDevice>(response, cancellationToken);
    }

    public Task<AccountDeviceCloneRequestListResponse> GetCloneRequestsAsync(string deviceId, int limit, CancellationToken cancellationToken) =>
        GetAsync<AccountDeviceCloneRequestListResponse>($"{DevicePath(deviceId)}/clone-requests?limit={limit}", cancellationToken);

    /// <summary>Sends "accept", "reject" or "cancel" for a request.</summary>
    public Task<AccountDeviceCloneRequestEnvelope> DecideCloneRequestAsync(string requestId, string decision, AccountDeviceCloneDecisionRequest request, CancellationToken cancellationToken) =>
        PostAsync<AccountDeviceCloneRequestEnvelope>($"{ClonePath(requestId)}/{decision}", request, cancellationToken);

    /// <summary>
    /// Opens a chunked transfer for the request. Chunk uploads and finalize return the same
    /// metadata type.
    /// </summary>
    public Task<AccountDeviceCloneChunkedTransferMetadataResponse> InitChunkedTransferAsync(string requestId, AccountDeviceCloneChunkedTransferInitRequest request, CancellationToken cancellationToken) =>
        PostAsync<AccountDeviceCloneChunkedTransferMetadataResponse>($"{ClonePath(requestId)}/transfer/init", request, cancellationToken);

    public async Task<AccountDeviceCloneChunkedTransferMetadataResponse> UploadChunkAsync(string requestId, string deviceId, ulong index, ReadOnlyMemory<byte> chunk, CancellationToken cancellationToken)
    {
        // The chunk is sent as raw bytes with an octet-stream type, not serialized as JSON.
        var content = new ReadOnlyMemoryContent(chunk);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // The index is a path segment and the device id goes in the query, escaped, so "a b"
        // becomes "a%20b".
        using var response = await SendAsync(HttpMethod.Put, $"{ClonePath(requestId)}/transfer/chunks/{index}?device_id={Uri.EscapeDataString(deviceId)}", content, cancellationToken);
        return await ReadAsync<AccountDeviceCloneChunkedTransferMetadataResponse>(response, cancellationToken);
    }

    public Task<AccountDeviceCloneChunkedTransferMetadataResponse> FinalizeChunkedTransferAsync(string requestId, AccountDeviceCloneChunkedTransferFinalizeRequest request, CancellationToken cancellationToken) =>
        PostAsync<AccountDeviceCloneChunkedTransferMetadataResponse>($"{ClonePath(requestId)}/transfer/finalize", request, cancellationToken);

    public Task<AccountDeviceCloneRequestEnvelope> FailCloneTransferAsync(string requestId, AccountDeviceCloneTransferFailRequest request, CancellationToken cancellationToken) =>
        PostAsync<AccountDeviceCloneRequestEnvelope>($"{ClonePath(requestId)}/transfer/fail", request, cancellationToken);

    public Task<AccountDeviceCloneRequestEnvelope> SetCloneDatabaseStatusAsync(string requestId, AccountDeviceCloneDatabaseStatusRequest request, CancellationToken cancellationToken) =>
        PostAsync<AccountDeviceCloneRequestEnvelope>($"{ClonePath(requestId)}/database-status", request, cancellationToken);

    /// <summary>
    /// The request id is escaped, so "x/y" becomes "v1/clone-requests/x%2Fy" and cannot add path
    /// segments.
    /// </summary>
    private static string ClonePath(string requestId) => "v1/clone-requests/" + Uri.EscapeDataString(requestId);
}
