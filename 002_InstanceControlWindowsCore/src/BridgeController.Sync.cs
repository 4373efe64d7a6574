namespace InstanceControl.Windows.Core;

/// <summary>Device registration and sync with the account service.</summary>
public sealed partial class BridgeController
{
    private Task StartDeviceServicesAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private Task StopDeviceServicesAsync() => Task.CompletedTask;

    private void OnSnapshotChanged()
    {
    }
}
