/*
 * Registers this device with the account service, then runs the device sync service until
 * cancelled. Registration reads the service's capabilities and registers the device with them. On
 * an account error it records Offline, waits HeartbeatRetryDelay and starts over. The sync service
 * publishes through AuthorizedAsync and reads the current app state and retained snapshot. Its
 * state changes are copied back into the app state, and the server-visible fingerprint it reports
 * is saved with the retained local state.
 */
namespace InstanceControl.Windows.Core;

/// <summary>Device registration and sync with the account service.</summary>
public sealed partial class BridgeController
{
    private DeviceSyncService? _sync;

    /// <summary>Registers this device with the capabilities the service announces, then runs the sync.</summary>
    private async Task StartDeviceServicesAsync(CancellationToken cancellationToken)
    {
        BridgeDeviceState device;
        try
        {
            var capabilities = await AuthorizedAsync(_api.GetCapabilitiesAsync, cancellationToken);
            device = Device with { ServerCapabilities = [.. capabilities.Capabilities] };
            await AuthorizedAsync(token => _api.RegisterDeviceAsync(device, token), cancellationToken);
        }
        catch (AccountApiException exception)
        {
            // ConsecutiveFailures grows by one per failed attempt and returns to 0 when Preparing
            // is set below.
            Update(state => state with { Sync = new BridgeSyncState(BridgeSyncStatus.Offline, exception.Message, state.Sync.ConsecutiveFailures + 1) });
            await Task.Delay(_syncOptions.HeartbeatRetryDelay, cancellationToken);
            await StartDeviceServicesAsync(cancellationToken);
            return;
        }

        var sync = new DeviceSyncService(
            _syncOptions,
            device,
            (body, token) => AuthorizedAsync(inner => _api.PublishSessionAsync(device.DeviceId, body, inner), token),
            _local.ServerVisibleFingerprint);
        sync.StateChanged += (view, fingerprint) =>
        {
            Update(state => state with { Device = view.Device, Sync = view.Sync, LastSyncAt = view.LastSyncAt });
            if (fingerprint != _local.ServerVisibleFingerprint)
                SaveLocal(local => local with { ServerVisibleFingerprint = fingerprint });
        };
        _sync = sync;
        Update(state => state with { Device = device, Sync = new BridgeSyncState(BridgeSyncStatus.Preparing, null!, 0) });
        await sync.RunAsync(() => State, () => _local.LastSnapshot, cancellationToken);
    }

    private Task StopDeviceServicesAsync()
    {
        _sync = null;
        Update(state => state with { Sync = new BridgeSyncState(BridgeSyncStatus.SignedOut, null!, 0), Device = Device });
        return Task.CompletedTask;
    }

    private void OnSnapshotChanged() => _sync?.Signal();
}
