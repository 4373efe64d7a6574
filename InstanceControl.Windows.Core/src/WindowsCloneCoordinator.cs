/*
 * Tracks this device's clone requests and uploads encrypted clones of local instances to the
 * account service. RunAsync first gets the transfer identity from the worker and registers it with
 * the service, retrying until that works, then polls the request list. Accept, Reject and Cancel
 * go through DecideAsync; Prepare has the worker build an encrypted file, keeps it in _prepared
 * keyed by request id, and uploads it in chunks through init, chunk and finalize calls. All state
 * lives in one immutable WindowsCloneState that Update replaces under a lock before raising
 * StateChanged.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace InstanceControl.Windows.Core;

/// <summary>
/// The worker returns this from PrepareAsync, and UploadAsync copies its fields into the chunked
/// init request.
/// </summary>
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

    /// <summary>
    /// Together with SizeBytes this sets the chunk lengths: a size of 10 with a chunk size of 4
    /// gives chunks of 4, 4 and 2.
    /// </summary>
    [JsonPropertyName("chunk_size_bytes")]
    public ulong ChunkSizeBytes { get; init; }

    /// <summary>
    /// A null status is sent to the service as "not_supported" when the request asked for a
    /// database transfer.
    /// </summary>
    [JsonPropertyName("database_transfer_status")]
    public string? DatabaseTransferStatus { get; init; }

    [JsonPropertyName("database_transfer_message")]
    public string? DatabaseTransferMessage { get; init; }
}

/// <summary>
/// FractionCompleted runs from 0 to 1, or is null when no fraction is known, as at the start of
/// preparing.
/// </summary>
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

    /// <summary>
    /// Report and DecideAsync set this, and the end of each operation clears it.
    /// </summary>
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
    /// <summary>
    /// The service is asked for this many requests, and any extra it returns is dropped.
    /// </summary>
    public int MaximumPendingRequests { get; init; } = 64;
}

/// <summary>
/// The clone requests of this device: its transfer identity from the worker (registered without its
/// pairing code), the requests polled from the service, and Accept, Reject, Cancel and Prepare with
/// the chunked upload of the encrypted clone.
/// </summary>
public sealed class WindowsCloneCoordinator(
    AccountApiClient api,
    WindowsCloneWorkerClient worker,
    string deviceId,
    string workFolder,
    WindowsCloneCoordinatorOptions options,
    Func<string, string?> localPathOfInstance)
{
    /// <summary>
    /// Serializes Update so each change is applied to the latest state.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Prepared clones kept between PrepareAsync attempts, so a transient failure can resume the
    /// upload; Discard removes an entry and deletes its ciphertext file.
    /// </summary>
    private readonly Dictionary<string, WindowsPreparedClone> _prepared = [];

    /// <summary>
    /// Replaced only through Update.
    /// </summary>
    public WindowsCloneState State { get; private set; } = WindowsCloneState.Unavailable;

    /// <summary>
    /// Raised synchronously inside the lock with the new state.
    /// </summary>
    public event Action<WindowsCloneState>? StateChanged;

    /// <summary>Gets the identity, registers it, then polls the requests until cancelled.</summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        // With the default options a failed attempt waits six intervals, which is 30 seconds,
        // before trying again.
        while (State.LocalIdentity is null)
        {
            try
            {
                var identity = await worker.GetIdentityAsync(deviceId, cancellationToken);
                // Only the copy without the pairing code is sent; the local identity keeps its
                // code, so IsAvailable can become true.
                await api.RegisterTransferIdentityAsync(deviceId, identity.WithoutPairingCode(), cancellationToken);
                Update(state => state with { LocalIdentity = identity, Message = null });
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                Update(state => state with { Message = "Encrypted clones are unavailable: " + exception.Message });
                // The exception filter lets cancellation out, and the delay throws on
                // cancellation, so RunAsync ends either way.
                await Task.Delay(options.PollInterval * 6, cancellationToken);
            }
        }

        // Only AccountApiException is swallowed here; any other exception ends RunAsync.
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await RefreshAsync(cancellationToken);
            }
            catch (AccountApiException)
            {
                // The next poll tries again; an explicit Refresh reports its failure.
            }
            await Task.Delay(options.PollInterval, cancellationToken);
        }
    }

    public async Task RefreshAsync(CancellationToken cancellationToken)
    {
        var list = await api.GetCloneRequestsAsync(deviceId, options.MaximumPendingRequests, cancellationToken);
        // The collection expression builds the ImmutableArray, and Take caps it even if the
        // service returns more than was asked.
        Update(state => state with { Requests = [.. list.CloneRequests.Take(options.MaximumPendingRequests)] });
    }

    /// <summary>Accepts only when the typed code is the pairing code of the requesting device's listed identity.</summary>
    public async Task AcceptAsync(string requestId, string peerPairingCode, CancellationToken cancellationToken)
    {
        // Find throws unless the request is in the last polled list.
        var request = Find(requestId);
        var code = WindowsCloneWorkerClient.NormalizePairingCode(peerPairingCode);
        // The target's listed identity, with the typed code put in place of its pairing code, is
        // what the worker checks.
        var target = await TargetIdentityAsync(request, cancellationToken) with { PairingCode = code };
        // If the identity is invalid, the check short-circuits and the worker is not asked.
        if (!target.IsValid(requirePairingCode: true) || !await worker.VerifyPeerAsync(target, cancellationToken))
            throw new InvalidOperationException("The pairing code does not belong to the requesting device.");
        // Accepting keeps any prepared clone; only reject and cancel discard it.
        await DecideAsync(requestId, "accept", cancellationToken);
    }

    public Task RejectAsync(string requestId, CancellationToken cancellationToken) => DecideAsync(requestId, "reject", cancellationToken);

    public Task CancelAsync(string requestId, CancellationToken cancellationToken) => DecideAsync(requestId, "cancel", cancellationToken);

    /// <summary>
    /// Prepares the encrypted clone through the worker and uploads it in chunks. A service that cannot
    /// be reached leaves the prepared clone for the next try, which resumes the upload; any other
    /// failure is reported to the service as a failed transfer.
    /// </summary>
    public async Task PrepareAsync(string requestId, CancellationToken cancellationToken)
    {
        var request = Find(requestId);
        // Report marks this request busy and clears any message.
        Report(requestId, WindowsCloneOperationStage.Preparing, "Preparing the encrypted clone", null);
        try
        {
            // A null path throws an InvalidOperationException, which is not transient, so the
            // service is told the transfer failed.
            var sourcePath = localPathOfInstance(request.SourceIdeInstanceId)
                ?? throw new InvalidOperationException("The instance is not on this PC any more.");
            // A kept clone is reused only while its ciphertext file still exists; otherwise the
            // worker prepares it again and the new result replaces the entry.
            if (!_prepared.TryGetValue(requestId, out var prepared) || !File.Exists(prepared.CiphertextFilePath))
            {
                var target = await TargetIdentityAsync(request, cancellationToken);
                // The worker reports a percentage, so 45 becomes a fraction of 0.45.
                prepared = await worker.PrepareAsync(request, sourcePath, target, workFolder,
                    progress => Report(requestId, WindowsCloneOperationStage.Preparing, progress.Message, progress.Percent / 100.0),
                    cancellationToken);
                _prepared[requestId] = prepared;
            }

            await UploadAsync(request, prepared, cancellationToken);
            // The database status is reported only after the upload has finished.
            if (request.DatabaseTransferRequested)
                await api.SetCloneDatabaseStatusAsync(requestId, new AccountDeviceCloneDatabaseStatusRequest(
                    deviceId, prepared.DatabaseTransferStatus ?? "not_supported", prepared.DatabaseTransferMessage), cancellationToken);
            // On success the ciphertext file is deleted before the list is refreshed.
            Discard(requestId);
            Update(state => state with
            {
                BusyRequestId = null,
                Progress = new WindowsCloneOperationProgress(requestId, WindowsCloneOperationStage.Completed, "The encrypted clone was uploaded.", 1),
            });
            await RefreshAsync(cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Only Transport and Server errors count as transient; they keep _prepared and the
            // file, so the next PrepareAsync skips preparing and the upload resumes from the
            // service's count.
            var transient = exception is AccountApiException { Kind: AccountApiErrorKind.Transport or AccountApiErrorKind.Server };
            if (!transient)
            {
                Discard(requestId);
                try
                {
                    // CancellationToken.None lets the failure report go out, and its own API error
                    // is swallowed so the original exception is the one rethrown.
                    await api.FailCloneTransferAsync(requestId, new AccountDeviceCloneTransferFailRequest(deviceId, exception.Message), CancellationToken.None);
                }
                catch (AccountApiException)
                {
                }
            }
            Update(state => state with { BusyRequestId = null, Progress = null, Message = exception.Message });
            throw;
        }
        finally
        {
            // On cancellation the catch is skipped, so this clears the busy mark that Report set,
            // but only if it still names this request.
            if (State.BusyRequestId == requestId)
                Update(state => state with { BusyRequestId = null });
        }
    }

    private async Task UploadAsync(AccountDeviceCloneRequest request, WindowsPreparedClone prepared, CancellationToken cancellationToken)
    {
        // The same init is passed to every Checked call, so each answer is matched against what
        // was declared.
        var init = new AccountDeviceCloneChunkedTransferInitRequest
        {
            DeviceId = deviceId,
            UploadId = prepared.UploadId,
            PayloadVersion = prepared.PayloadVersion,
            CiphertextSha256 = prepared.CiphertextSha256,
            PlaintextSha256 = prepared.PlaintextSha256,
            Manifest = prepared.Manifest,
            ManifestSignature = prepared.ManifestSignature,
            SourceTransferFingerprint = prepared.SourceTransferFingerprint,
            TargetTransferFingerprint = prepared.TargetTransferFingerprint,
            SizeBytes = prepared.SizeBytes,
            ChunkSizeBytes = prepared.ChunkSizeBytes,
        };
        var metadata = Checked((await api.InitChunkedTransferAsync(request.Id, init, cancellationToken)).Payload, request.Id, init);
        await using var file = File.OpenRead(prepared.CiphertextFilePath);
        // One chunk-sized buffer is reused for every chunk.
        var buffer = new byte[prepared.ChunkSizeBytes];
        // A transfer that the service already holds in part goes on from its received count.
        for (var index = metadata.ReceivedChunkCount; index < metadata.ChunkCount; index++)
        {
            // Seeking is needed because a resumed upload starts at a chunk index above zero.
            file.Position = (long)(index * prepared.ChunkSizeBytes);
            // The last chunk is shorter: with a size of 10 and a chunk size of 4, index 2 reads
            // min(4, 10 - 8) = 2 bytes.
            var length = (int)Math.Min(prepared.ChunkSizeBytes, prepared.SizeBytes - index * prepared.ChunkSizeBytes);
            // ReadExactlyAsync throws EndOfStreamException if the file is shorter than its
            // declared size.
            await file.ReadExactlyAsync(buffer.AsMemory(0, length), cancellationToken);
            metadata = Checked((await api.UploadChunkAsync(request.Id, deviceId, index, buffer.AsMemory(0, length), cancellationToken)).Payload, request.Id, init);
            // Every chunk must bring the service's received count to exactly index + 1.
            if (metadata.ReceivedChunkCount != index + 1)
                throw new InvalidDataException("The account service did not confirm the uploaded chunk.");
            Report(request.Id, WindowsCloneOperationStage.Uploading, "Uploading the encrypted clone", (double)metadata.ReceivedSizeBytes / prepared.SizeBytes);
        }

        // The upload counts as done only when the finalize answer has the status "ready".
        metadata = Checked((await api.FinalizeChunkedTransferAsync(request.Id, new AccountDeviceCloneChunkedTransferFinalizeRequest(deviceId), cancellationToken)).Payload, request.Id, init);
        if (metadata.Status != "ready")
            throw new InvalidDataException("The account service did not complete the upload.");
    }

    /// <summary>
    /// Every metadata answer from init, chunk and finalize passes through this check.
    /// </summary>
    private static AccountDeviceCloneChunkedTransferMetadata Checked(AccountDeviceCloneChunkedTransferMetadata metadata, string requestId, AccountDeviceCloneChunkedTransferInitRequest init) =>
        metadata.IsValidFor(requestId, init)
            ? metadata
            : throw new InvalidDataException("The account service answered the upload with metadata that does not add up.");

    /// <summary>
    /// Looks up the request's target device by id, ignoring case, and throws if it is missing or
    /// has no identity that FromDevice accepts.
    /// </summary>
    private async Task<WindowsTransferPublicIdentity> TargetIdentityAsync(AccountDeviceCloneRequest request, CancellationToken cancellationToken)
    {
        var devices = await api.GetDevicesAsync(cancellationToken);
        var target = devices.Devices.FirstOrDefault(device => device.Id.Equals(request.TargetDeviceId, StringComparison.OrdinalIgnoreCase));
        return (target is null ? null : WindowsTransferPublicIdentity.FromDevice(target))
            ?? throw new InvalidOperationException("The requesting device has no valid transfer identity.");
    }

    /// <summary>
    /// Find runs before the busy mark is set, so a request that is no longer listed throws without
    /// changing the state.
    /// </summary>
    private async Task DecideAsync(string requestId, string decision, CancellationToken cancellationToken)
    {
        Find(requestId);
        Update(state => state with { BusyRequestId = requestId, Message = null });
        try
        {
            await api.DecideCloneRequestAsync(requestId, decision, new AccountDeviceCloneDecisionRequest(deviceId), cancellationToken);
            if (decision != "accept")
                Discard(requestId);
            await RefreshAsync(cancellationToken);
        }
        finally
        {
            Update(state => state with { BusyRequestId = null });
        }
    }

    /// <summary>
    /// This matches ids with ordinal, case-sensitive equality.
    /// </summary>
    private AccountDeviceCloneRequest Find(string requestId) =>
        State.Requests.FirstOrDefault(request => request.Id == requestId)
        ?? throw new InvalidOperationException("The clone request is not listed any more.");

    /// <summary>
    /// Does nothing when no clone is kept for the request.
    /// </summary>
    private void Discard(string requestId)
    {
        if (_prepared.Remove(requestId, out var prepared))
            File.Delete(prepared.CiphertextFilePath);
    }

    private void Report(string requestId, WindowsCloneOperationStage stage, string message, double? fraction) =>
        Update(state => state with
        {
            BusyRequestId = requestId,
            Message = null,
            Progress = new WindowsCloneOperationProgress(requestId, stage, message, fraction),
        });

    /// <summary>
    /// Applying a function to the current state inside the lock keeps two concurrent updates from
    /// overwriting each other's fields.
    /// </summary>
    private void Update(Func<WindowsCloneState, WindowsCloneState> change)
    {
        lock (_gate)
        {
            State = change(State);
            StateChanged?.Invoke(State);
        }
    }
}
