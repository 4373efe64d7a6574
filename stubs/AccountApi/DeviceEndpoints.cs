// Stand-in for the account service: device registration, each device's latest session body echoed
// back with the stand-in's own received_at, the announced capabilities and the device list.
using System.Text.Json;
using InstanceControl.Windows.Core;

namespace InstanceControl.Stubs.AccountApi;

public sealed class StubDevice
{
    public required string Id { get; init; }
    public required StubAccount Account { get; init; }
    public required JsonElement Registration { get; set; }
    public DeviceSessionResponse? Session { get; set; }
    public WindowsTransferPublicIdentity? TransferIdentity { get; set; }
    public DateTimeOffset LastSeenAt { get; set; }
}

public static class DeviceEndpoints
{
    public static void Map(WebApplication app)
    {
        var state = app.State();
        var error = AuthEndpoints.Error;

        app.MapGet("/v1/devices/capabilities", (HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (AuthEndpoints.Authenticate(state, context) is null)
                    return error(401, "unauthorized");
                string[] capabilities = state.Options.AnnounceSnapshotV1
                    ? ["account_device_title_semantics_v1", "account_device_snapshot_v1"]
                    : ["account_device_title_semantics_v1"];
                return Results.Ok(new AccountServiceCapabilitiesResponse(capabilities));
            }
        });

        app.MapPut("/v1/devices/{id}", (string id, JsonElement body, HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (AuthEndpoints.Authenticate(state, context) is not { } session)
                    return error(401, "unauthorized");
                var device = state.DeviceOf(session.Account, id) ?? new StubDevice { Id = id.ToLowerInvariant(), Account = session.Account, Registration = body.Clone() };
                device.Registration = body.Clone();
                device.LastSeenAt = DateTimeOffset.UtcNow;
                state.Devices[id] = device;
                return Results.Ok(Project(device, session));
            }
        });

        app.MapPut("/v1/devices/{id}/session", (string id, JsonElement body, HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (AuthEndpoints.Authenticate(state, context) is not { } session)
                    return error(401, "unauthorized");
                if (!state.Devices.TryGetValue(id, out var device) || device.Account != session.Account)
                    return error(404, "not_found");
                DeviceSessionResponse stored;
                try
                {
                    stored = body.Deserialize<DeviceSessionResponse>()! with { ReceivedAt = DateTimeOffset.UtcNow };
                }
                catch (JsonException)
                {
                    return error(422, "invalid_session");
                }
                device.Session = stored;
                device.LastSeenAt = stored.ReceivedAt;
                return Results.Ok(Project(device, session));
            }
        });

        app.MapGet("/v1/devices", (HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (AuthEndpoints.Authenticate(state, context) is not { } session)
                    return error(401, "unauthorized");
                return Results.Ok(new AccountDeviceListResponse(state.Devices.Values
                    .Where(device => device.Account == session.Account)
                    .Select(device => Project(device, session))
                    .ToArray()));
            }
        });
    }

    public static AccountDevice Project(StubDevice device, StubSession session)
    {
        string? Text(string name) => device.Registration.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        return new AccountDevice
        {
            Id = device.Id,
            DisplayName = Text("display_name") ?? "Device",
            Platform = Text("platform") ?? "unknown",
            AppVersion = Text("app_version"),
            DeviceKind = Text("device_kind"),
            TransferEncryptionPublicKey = device.TransferIdentity?.EncryptionPublicKey,
            TransferSigningPublicKey = device.TransferIdentity?.SigningPublicKey,
            TransferEncryptionFingerprint = device.TransferIdentity?.EncryptionFingerprint,
            TransferSigningFingerprint = device.TransferIdentity?.SigningFingerprint,
            LastSeenAt = device.LastSeenAt,
            Current = session.Device.DeviceId.Equals(device.Id, StringComparison.OrdinalIgnoreCase),
            Session = device.Session,
        };
    }
}
