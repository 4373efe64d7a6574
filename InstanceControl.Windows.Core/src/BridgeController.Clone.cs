/*
 * Runs a clone coordinator for this device while the product services run, and sends the public
 * clone-request calls to it. RunCloneCoordinatorAsync builds the coordinator from several parts:
 * the account client, the clone worker, the device id, the clone folder, and a lookup from an
 * instance id to the local path in the current app state. Each coordinator state change is copied
 * into the app state. Before the coordinator starts and after StopCloneCoordinator clears it,
 * every public clone call throws InvalidOperationException through the Clone property.
 */
namespace InstanceControl.Windows.Core;

/// <summary>Clone requests of this device, through the coordinator, while the account has product access.</summary>
public sealed partial class BridgeController
{
    private readonly WindowsCloneWorkerClient _cloneWorker;
    private readonly string _cloneFolder;
    private WindowsCloneCoordinator? _clone;

    private Task RunCloneCoordinatorAsync(CancellationToken cancellationToken)
    {
        var coordinator = new WindowsCloneCoordinator(
            _api,
            _cloneWorker,
            Device.DeviceId,
            _cloneFolder,
            new WindowsCloneCoordinatorOptions(),
            instanceId => State.Instances.FirstOrDefault(instance => instance.InstanceId == instanceId)?.LocalPath);
        coordinator.StateChanged += clone =>
        {
            // Read before the update so that a change of availability, in either direction, can be
            // spotted. Only that change signals the sync service; any other change just replaces
            // the clone state.
            var wasAvailable = State.CloneState.IsAvailable;
            Update(state => state with { CloneState = clone });
            // The published snapshot says whether this PC can be a clone source.
            if (wasAvailable != clone.IsAvailable)
                _sync?.Signal();
        };
        // Set before RunAsync starts, so the public clone calls reach this coordinator while it
        // runs.
        _clone = coordinator;
        return coordinator.RunAsync(cancellationToken);
    }

    private void StopCloneCoordinator()
    {
        _clone = null;
        Update(state => state with { CloneState = WindowsCloneState.Unavailable });
    }

    private WindowsCloneCoordinator Clone =>
        _clone ?? throw new InvalidOperationException("Clone requests are handled only with product access.");

    public Task RefreshCloneRequestsAsync(CancellationToken cancellationToken = default) => Clone.RefreshAsync(cancellationToken);

    public Task AcceptCloneRequestAsync(string requestId, string peerPairingCode, CancellationToken cancellationToken = default) =>
        Clone.AcceptAsync(requestId, peerPairingCode, cancellationToken);

    public Task RejectCloneRequestAsync(string requestId, CancellationToken cancellationToken = default) => Clone.RejectAsync(requestId, cancellationToken);

    public Task CancelCloneRequestAsync(string requestId, CancellationToken cancellationToken = default) => Clone.CancelAsync(requestId, cancellationToken);

    public Task PrepareCloneAsync(string requestId, CancellationToken cancellationToken = default) => Clone.PrepareAsync(requestId, cancellationToken);
}
