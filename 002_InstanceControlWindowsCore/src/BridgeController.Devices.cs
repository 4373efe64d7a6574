namespace InstanceControl.Windows.Core;

/// <summary>Product services that run while the account has product access.</summary>
public sealed partial class BridgeController
{
    private Task StartProductServicesAsync() => Task.CompletedTask;

    private Task StopProductServicesAsync() => Task.CompletedTask;

    public Task RescanAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
}
