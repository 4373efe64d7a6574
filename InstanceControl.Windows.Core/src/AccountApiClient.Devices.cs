/*
 * Wraps the account service's device endpoints with the shared request helpers of
 * AccountApiClient, so every call carries the same bearer token, JSON options and error mapping.
 * Registration and session publishing both PUT to the device's own path and read back the stored
 * AccountDevice. The capability and device list calls are plain GETs.
 */
using System.Text.Json.Serialization;

namespace InstanceControl.Windows.Core;

public sealed record AccountServiceCapabilitiesResponse(
    [property: JsonPropertyName("capabilities")] IReadOnlyList<string> Capabilities);

public sealed record AccountDeviceListResponse(
    [property: JsonPropertyName("devices")] IReadOnlyList<AccountDevice> Devices);

/// <summary>The account service's device calls: registration, session publishing, the device list.</summary>
public sealed partial class AccountApiClient
{
    public Task<AccountServiceCapabilitiesResponse> GetCapabilitiesAsync(CancellationToken cancellationToken) =>
        GetAsync<AccountServiceCapabilitiesResponse>("v1/devices/capabilities", cancellationToken);

    public async Task<AccountDevice> RegisterDeviceAsync(BridgeDeviceState device, CancellationToken cancellationToken)
    {
        // The anonymous body is serialized with the client's snake_case policy, so these members
        // go out as device_id, display_name, app_version, os_name and so on. AppVersion renames
        // ApplicationVersion on the wire.
        using var response = await SendAsync(HttpMethod.Put, DevicePath(device.DeviceId), new
        {
            device.DeviceId,
            device.DisplayName,
            device.Platform,
            device.DeviceKind,
            AppVersion = device.ApplicationVersion,
            device.PlatformMetadata.OsName,
            device.PlatformMetadata.OsVersion,
            device.PlatformMetadata.Architecture,
        }, cancellationToken);
        return await ReadAsync<AccountDevice>(response, cancellationToken);
    }

    /// <summary>Publishes a device session body (flat or snapshot-v1); the service echoes what it stored.</summary>
    public async Task<AccountDevice> PublishSessionAsync(string deviceId, object body, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Put, DevicePath(deviceId) + "/session", body, cancellationToken);
        return await ReadAsync<AccountDevice>(response, cancellationToken);
    }

    public Task<AccountDeviceListResponse> GetDevicesAsync(CancellationToken cancellationToken) =>
        GetAsync<AccountDeviceListResponse>("v1/devices", cancellationToken);

    /// <summary>
    /// The id is percent-escaped so it stays one path segment; for example "a b/c" becomes
    /// v1/devices/a%20b%2Fc.
    /// </summary>
    private static string DevicePath(string deviceId) => "v1/devices/" + Uri.EscapeDataString(deviceId);
}
