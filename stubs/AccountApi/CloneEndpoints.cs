// Stand-in for the account service: transfer identities, clone requests with their statuses, the
// chunked upload (chunks kept in memory, hash and sizes checked at finalize), and the stand-in's own
// endpoints that act as another device of the account (register it, request a clone, accept as the
// target).
using System.Security.Cryptography;
using System.Text.Json;
using InstanceControl.Windows.Core;

namespace InstanceControl.Stubs.AccountApi;

public sealed class StubCloneTransfer
{
    public required AccountDeviceCloneChunkedTransferInitRequest Init { get; init; }
    public List<byte[]> Chunks { get; } = [];
    public bool Finalized { get; set; }
}

public sealed class StubCloneRequest
{
    public required StubAccount Account { get; init; }
    public required AccountDeviceCloneRequest Request { get; set; }
    public StubCloneTransfer? Transfer { get; set; }
    public byte[]? Ciphertext { get; set; }

    public bool Involves(string deviceId) =>
        deviceId.Equals(Request.SourceDeviceId, StringComparison.OrdinalIgnoreCase) || deviceId.Equals(Request.TargetDeviceId, StringComparison.OrdinalIgnoreCase);

    public void Move(string status, Func<AccountDeviceCloneRequest, AccountDeviceCloneRequest>? change = null) =>
        Request = (change?.Invoke(Request) ?? Request) with { Status = status, UpdatedAt = DateTimeOffset.UtcNow.ToString("O") };
}

public sealed record StubDeviceBody(string AccountEmail, WindowsTransferPublicIdentity Identity, string? DisplayName);

public sealed record StubCloneBody(string SourceDeviceId, string TargetDeviceId, string SourceIdeInstanceId, string? SourceIdeTitle, bool DatabaseTransferRequested);

public static class CloneEndpoints
{
    private static readonly string[] OpenStatuses = ["pending_source_acceptance", "pending_target_acceptance", "ready_for_transfer", "transfer_started"];

    public static void Map(WebApplication app)
    {
        var state = app.State();
        var error = AuthEndpoints.Error;

        app.MapPut("/v1/devices/{id}/transfer-identity", (string id, WindowsTransferPublicIdentity identity, HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (AuthEndpoints.Authenticate(state, context) is not { } session)
                    return error(401, "unauthorized");
                if (!identity.IsValid() || !identity.DeviceId.Equals(id, StringComparison.OrdinalIgnoreCase) || identity.PairingCode is not null)
                    return error(422, "invalid_identity");
                var device = Device(state, session.Account, id, null);
                device.TransferIdentity = identity;
                return Results.Ok(DeviceEndpoints.Project(device, session));
            }
        });

        app.MapGet("/v1/devices/{id}/clone-requests", (string id, int? limit, HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (AuthEndpoints.Authenticate(state, context) is not { } session)
                    return error(401, "unauthorized");
                return Results.Ok(new AccountDeviceCloneRequestListResponse(state.CloneRequests.Values
                    .Where(item => item.Account == session.Account && item.Involves(id))
                    .Select(item => item.Request)
                    .OrderByDescending(request => request.CreatedAt, StringComparer.Ordinal)
                    .Take(limit ?? 64)
                    .ToArray()));
            }
        });

        app.MapPost("/v1/clone-requests/{id}/{decision}", (string id, string decision, AccountDeviceCloneDecisionRequest body, HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (Find(state, context, id, body.DeviceId) is not { } item)
                    return error(404, "not_found");
                var request = item.Request;
                var source = Same(request.SourceDeviceId, body.DeviceId);
                switch (decision)
                {
                    case "accept" when source && request.Status == "pending_source_acceptance":
                        item.Move("pending_target_acceptance", r => r with { SourceAcceptedAt = DateTimeOffset.UtcNow.ToString("O") });
                        break;
                    case "reject" when request.Status is "pending_source_acceptance" or "pending_target_acceptance" or "ready_for_transfer":
                        item.Move("rejected");
                        break;
                    case "cancel" when OpenStatuses.Contains(request.Status) || request.Status == "transfer_completed":
                        item.Move("cancelled");
                        break;
                    default:
                        return error(409, "invalid_status");
                }
                return Results.Ok(new AccountDeviceCloneRequestEnvelope(item.Request));
            }
        });

        app.MapPost("/v1/clone-requests/{id}/transfer/init", (string id, AccountDeviceCloneChunkedTransferInitRequest body, HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (Find(state, context, id, body.DeviceId) is not { } item || !Same(item.Request.SourceDeviceId, body.DeviceId))
                    return error(404, "not_found");
                if (item.Request.Status is not ("ready_for_transfer" or "transfer_started"))
                    return error(409, "invalid_status");
                if (body.PayloadVersion != "clone-v2" || body.SizeBytes is 0 or > AccountDeviceCloneChunkedTransferMetadata.MaximumPayloadSizeBytes
                    || body.ChunkSizeBytes is < AccountDeviceCloneChunkedTransferMetadata.MinimumChunkSizeBytes or > AccountDeviceCloneChunkedTransferMetadata.MaximumChunkSizeBytes)
                    return error(422, "invalid_transfer");
                // The same upload goes on from what was received; another one starts again.
                if (item.Transfer?.Init.UploadId != body.UploadId)
                    item.Transfer = new StubCloneTransfer { Init = body };
                item.Move("transfer_started");
                return Results.Ok(Metadata(item, state));
            }
        });

        app.MapPut("/v1/clone-requests/{id}/transfer/chunks/{index}", async (string id, ulong index, string device_id, HttpContext context) =>
        {
            var buffer = new MemoryStream();
            await context.Request.Body.CopyToAsync(buffer);
            lock (state.Gate)
            {
                if (Find(state, context, id, device_id) is not { Transfer: { Finalized: false } transfer } item)
                    return error(404, "not_found");
                var init = transfer.Init;
                var expected = (int)Math.Min(init.ChunkSizeBytes, init.SizeBytes - index * init.ChunkSizeBytes);
                if (index != (ulong)transfer.Chunks.Count || buffer.Length != expected)
                    return error(409, "unexpected_chunk");
                if (state.FailChunkOnce == index)
                {
                    state.FailChunkOnce = null;
                    return error(503, "unavailable");
                }
                transfer.Chunks.Add(buffer.ToArray());
                return Results.Ok(Metadata(item, state));
            }
        });

        app.MapPost("/v1/clone-requests/{id}/transfer/finalize", (string id, AccountDeviceCloneChunkedTransferFinalizeRequest body, HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (Find(state, context, id, body.DeviceId) is not { Transfer: { } transfer } item)
                    return error(404, "not_found");
                var ciphertext = transfer.Chunks.SelectMany(chunk => chunk).ToArray();
                if ((ulong)ciphertext.Length != transfer.Init.SizeBytes
                    || Convert.ToHexString(SHA256.HashData(ciphertext)).ToLowerInvariant() != transfer.Init.CiphertextSha256)
                {
                    item.Move("failed");
                    return error(422, "ciphertext_mismatch");
                }
                transfer.Finalized = true;
                item.Ciphertext = ciphertext;
                item.Move("transfer_completed", request => request with { TransferPayloadReady = true });
                return Results.Ok(Metadata(item, state));
            }
        });

        app.MapPost("/v1/clone-requests/{id}/transfer/fail", (string id, AccountDeviceCloneTransferFailRequest body, HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (Find(state, context, id, body.DeviceId) is not { } item)
                    return error(404, "not_found");
                if (OpenStatuses.Contains(item.Request.Status))
                    item.Move("failed");
                return Results.Ok(new AccountDeviceCloneRequestEnvelope(item.Request));
            }
        });

        app.MapPost("/v1/clone-requests/{id}/database-status", (string id, AccountDeviceCloneDatabaseStatusRequest body, HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (Find(state, context, id, body.DeviceId) is not { } item)
                    return error(404, "not_found");
                item.Move(item.Request.Status, request => request with { DatabaseTransferStatus = body.Status });
                return Results.Ok(new AccountDeviceCloneRequestEnvelope(item.Request));
            }
        });

        // The stand-in's own endpoints, acting as another device of an account.
        app.MapPost("/stub/devices", (StubDeviceBody body) =>
        {
            lock (state.Gate)
            {
                if (!state.Accounts.TryGetValue(body.AccountEmail, out var account) || !body.Identity.IsValid())
                    return Results.BadRequest(new { error = "unknown account or invalid identity" });
                var device = Device(state, account, body.Identity.DeviceId, body.DisplayName ?? "Other device");
                device.TransferIdentity = body.Identity.WithoutPairingCode();
                return Results.Ok(new { device_id = device.Id });
            }
        });

        app.MapGet("/stub/devices", () =>
        {
            lock (state.Gate)
            {
                return Results.Ok(state.Devices.Values.Select(device => new
                {
                    id = device.Id,
                    account = device.Account.Email,
                    instances = device.Session?.IdeInstances.Select(instance => new { instance.Id, instance.Title }) ?? [],
                }).ToArray());
            }
        });

        app.MapPost("/stub/clone-requests", (StubCloneBody body) =>
        {
            lock (state.Gate)
            {
                if (!state.Devices.TryGetValue(body.SourceDeviceId, out var source) || !state.Devices.TryGetValue(body.TargetDeviceId, out var target) || source.Account != target.Account)
                    return Results.BadRequest(new { error = "both devices must belong to one account" });
                var now = DateTimeOffset.UtcNow;
                var request = new AccountDeviceCloneRequest
                {
                    Id = Guid.NewGuid().ToString("D"),
                    SourceDeviceId = source.Id,
                    TargetDeviceId = target.Id,
                    RequestedByDeviceId = target.Id,
                    SourceIdeInstanceId = body.SourceIdeInstanceId,
                    SourceIdeTitle = body.SourceIdeTitle,
                    Status = "pending_source_acceptance",
                    DatabaseTransferRequested = body.DatabaseTransferRequested,
                    DatabaseTransferStatus = body.DatabaseTransferRequested ? "pending" : "not_requested",
                    CreatedAt = now.ToString("O"),
                    UpdatedAt = now.ToString("O"),
                    ExpiresAt = now.AddHours(1).ToString("O"),
                };
                state.CloneRequests[request.Id] = new StubCloneRequest { Account = source.Account, Request = request };
                return Results.Ok(request);
            }
        });

        app.MapPost("/stub/clone-requests/{id}/target-accept", (string id) =>
        {
            lock (state.Gate)
            {
                if (!state.CloneRequests.TryGetValue(id, out var item) || item.Request.Status != "pending_target_acceptance")
                    return Results.Conflict(new { error = "the request does not wait for the target" });
                item.Move("ready_for_transfer", request => request with { TargetAcceptedAt = DateTimeOffset.UtcNow.ToString("O") });
                return Results.Ok(item.Request);
            }
        });

        app.MapGet("/stub/clone-requests/{id}", (string id) =>
        {
            lock (state.Gate)
            {
                return state.CloneRequests.TryGetValue(id, out var item)
                    ? Results.Ok(new
                    {
                        request = item.Request,
                        received_ciphertext_sha256 = item.Ciphertext is null ? null : Convert.ToHexString(SHA256.HashData(item.Ciphertext)).ToLowerInvariant(),
                        received_bytes = item.Transfer?.Chunks.Sum(chunk => chunk.Length) ?? 0,
                    })
                    : Results.NotFound();
            }
        });
    }

    private static bool Same(string left, string right) => left.Equals(right, StringComparison.OrdinalIgnoreCase);

    private static StubDevice Device(StubState state, StubAccount account, string id, string? displayName)
    {
        if (state.DeviceOf(account, id) is { } existing)
            return existing;
        var device = new StubDevice
        {
            Id = id.ToLowerInvariant(),
            Account = account,
            Registration = JsonSerializer.SerializeToElement(new Dictionary<string, string> { ["display_name"] = displayName ?? "Device", ["platform"] = "windows" }),
            LastSeenAt = DateTimeOffset.UtcNow,
        };
        state.Devices[id] = device;
        return device;
    }

    private static StubCloneRequest? Find(StubState state, HttpContext context, string id, string deviceId) =>
        AuthEndpoints.Authenticate(state, context) is { } session
        && state.CloneRequests.TryGetValue(id, out var item)
        && item.Account == session.Account
        && item.Involves(deviceId)
            ? item
            : null;

    private static AccountDeviceCloneChunkedTransferMetadataResponse Metadata(StubCloneRequest item, StubState state)
    {
        var misreport = state.MisreportNextMetadata ? 1UL : 0UL;
        state.MisreportNextMetadata = false;
        var transfer = item.Transfer!;
        var init = transfer.Init;
        return new AccountDeviceCloneChunkedTransferMetadataResponse(new AccountDeviceCloneChunkedTransferMetadata
        {
            CloneRequestId = item.Request.Id,
            UploadId = init.UploadId,
            SourceDeviceId = item.Request.SourceDeviceId,
            TargetDeviceId = item.Request.TargetDeviceId,
            PayloadVersion = init.PayloadVersion,
            CiphertextSha256 = init.CiphertextSha256,
            PlaintextSha256 = init.PlaintextSha256,
            Manifest = init.Manifest,
            ManifestSignature = init.ManifestSignature,
            SourceTransferFingerprint = init.SourceTransferFingerprint,
            TargetTransferFingerprint = init.TargetTransferFingerprint,
            SizeBytes = init.SizeBytes,
            ChunkSizeBytes = init.ChunkSizeBytes,
            ChunkCount = 1 + (init.SizeBytes - 1) / init.ChunkSizeBytes,
            ReceivedChunkCount = (ulong)transfer.Chunks.Count,
            ReceivedSizeBytes = (ulong)transfer.Chunks.Sum(chunk => (long)chunk.Length) + misreport,
            Status = transfer.Finalized ? "ready" : "uploading",
        });
    }
}
