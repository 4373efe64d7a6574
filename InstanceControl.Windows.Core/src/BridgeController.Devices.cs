/*
 * Starts and stops the product services as one group and runs local discovery.
 * StartProductServicesAsync loads the retained local state and shows its last snapshot. It then
 * launches three tasks on one cancellation token: the discovery loop, the device sync and the
 * clone coordinator. StopProductServicesAsync cancels them, waits for them, then stops the agent
 * and resets sync, clone and discovery state. Both hold _productGate, and a non-null _productWork
 * marks the services as running, so a repeated start or stop does nothing. Each successful scan
 * replaces the shown instances, is saved as the retained snapshot and signals the sync service.
 */
using System.Collections.Immutable;

namespace InstanceControl.Windows.Core;

/// <summary>
/// Product services that run while the account has product access: discovery of the local
/// instances through the agent, with the last result retained on disk.
/// </summary>
public sealed partial class BridgeController
{
    private readonly ILocalBridgeStateStore _localState;
    private readonly DiscoveryAgentClient _agent;
    private readonly DeviceSyncOptions _syncOptions;
    /// <summary>
    /// Serializes start and stop, so neither runs in the middle of the other.
    /// </summary>
    private readonly SemaphoreSlim _productGate = new(1, 1);
    private CancellationTokenSource? _productWork;
    private Task _productTasks = Task.CompletedTask;
    /// <summary>
    /// Holds at most one pending rescan request. The discovery loop waits on it between passes, so
    /// a release wakes the loop early.
    /// </summary>
    private SemaphoreSlim _rescanRequested = new(0, 1);
    private readonly object _localGate = new();
    private LocalBridgeState _local = LocalBridgeState.Empty;

    private async Task StartProductServicesAsync()
    {
        await _productGate.WaitAsync();
        try
        {
            if (_productWork is not null)
                return;
            _productWork = new CancellationTokenSource();
            // A fresh semaphore on each start, so a rescan asked for during an earlier run does
            // not carry over into this one.
            _rescanRequested = new SemaphoreSlim(0, 1);
            _local = _localState.Load();
            // The retained result shows, marked stale, until a scan completes.
            Update(state => state with
            {
                Instances = _local.LastSnapshot is { } retained ? Project(retained) : [],
                ScanRoots = _local.LastSnapshot is { } roots ? [.. roots.ScanRoots ?? []] : [],
                Discovery = new BridgeDiscoveryState(BridgeDiscoveryStatus.Scanning, null!, _local.LastSnapshot is not null),
                IsScanning = true,
            });
            var token = _productWork.Token;
            // Task.Run launches each loop without waiting for it, so start returns once the three
            // are running. The combined task is what stop awaits.
            _productTasks = Task.WhenAll(
                Task.Run(() => DiscoveryLoopAsync(token)),
                Task.Run(() => StartDeviceServicesAsync(token)),
                Task.Run(() => RunCloneCoordinatorAsync(token)));
        }
        finally
        {
            _productGate.Release();
        }
    }

    private async Task StopProductServicesAsync()
    {
        await _productGate.WaitAsync();
        try
        {
            // Taking the source atomically marks the services stopped, and from then on
            // RescanAsync throws.
            if (Interlocked.Exchange(ref _productWork, null) is not { } work)
                return;
            work.Cancel();
            try
            {
                // Cancelled loops end with OperationCanceledException, which is the expected way
                // for them to finish here.
                await _productTasks;
            }
            catch (OperationCanceledException)
            {
            }
            await _agent.StopAsync();
            await StopDeviceServicesAsync();
            StopCloneCoordinator();
            Update(state => state with
            {
                Discovery = new BridgeDiscoveryState(BridgeDiscoveryStatus.Stopped, null!, false),
                IsScanning = false,
            });
        }
        finally
        {
            _productGate.Release();
        }
    }

    /// <summary>Asks for a full scan now.</summary>
    public Task RescanAsync(CancellationToken cancellationToken = default)
    {
        if (_productWork is null)
            throw new InvalidOperationException("Discovery runs only with product access.");
        // A request already pending absorbs this one; releasing past the maximum count of 1 would
        // throw SemaphoreFullException.
        if (_rescanRequested.CurrentCount == 0)
            _rescanRequested.Release();
        return Task.CompletedTask;
    }

    /// <summary>A full scan at once and every FullScanInterval (or on Rescan); a quick observe every ObserveInterval.</summary>
    private async Task DiscoveryLoopAsync(CancellationToken cancellationToken)
    {
        // MinValue makes the first pass a full scan.
        var nextFullScan = DateTimeOffset.MinValue;
        while (!cancellationToken.IsCancellationRequested)
        {
            // For example, with FullScanInterval at 10 minutes and ObserveInterval at 30 seconds,
            // the first pass is full. Later passes observe about every 30 seconds plus scan time,
            // until ten minutes have passed since that full scan.
            var full = DateTimeOffset.UtcNow >= nextFullScan;
            if (full)
                nextFullScan = DateTimeOffset.UtcNow + _syncOptions.FullScanInterval;
            await ScanOnceAsync(full, cancellationToken);
            // True when a rescan was released during the wait, which forces the next pass to be
            // full. False once ObserveInterval elapses. Cancellation throws and ends the loop.
            if (await _rescanRequested.WaitAsync(_syncOptions.ObserveInterval, cancellationToken))
                nextFullScan = DateTimeOffset.MinValue;
        }
    }

    private async Task ScanOnceAsync(bool full, CancellationToken cancellationToken)
    {
        // Only full scans show Scanning; an observe pass replaces the result without changing the
        // status first.
        if (full)
            Update(state => state with
            {
                Discovery = state.Discovery with { Status = BridgeDiscoveryStatus.Scanning, Message = null! },
                IsScanning = true,
            });
        try
        {
            var snapshot = await _agent.ScanAsync(full, cancellationToken);
            // A null instance list fails this pattern too, as does one above MaximumInstances.
            // Both are handled by the catch below like an agent error.
            if (snapshot.Instances is not { Count: <= LocalBridgeStateStore.MaximumInstances })
                throw new DiscoveryAgentException(new DiscoveryAgentError("too_many_instances", "The agent reported more instances than supported."));
            Update(state => state with
            {
                Instances = Project(snapshot),
                ScanRoots = [.. snapshot.ScanRoots ?? []],
                Discovery = new BridgeDiscoveryState(BridgeDiscoveryStatus.Ready, null!, false),
                IsScanning = false,
            });
            // The snapshot is retained only after the app state shows it, and the sync service is
            // signalled last.
            SaveLocal(local => local with { LastSnapshot = snapshot });
            OnSnapshotChanged();
        }
        catch (DiscoveryAgentException exception)
        {
            // The shown instances are kept. The third argument marks whether they exist, so a
            // failed scan leaves earlier data visible as stale.
            Update(state => state with
            {
                Discovery = new BridgeDiscoveryState(
                    exception.Error.Code == DiscoveryAgentException.StartFailedCode ? BridgeDiscoveryStatus.StartFailed : BridgeDiscoveryStatus.Failed,
                    exception.Error.Message,
                    !state.Instances.IsEmpty),
                IsScanning = false,
            });
        }
    }

    /// <summary>Discovery and sync both change the retained state, so each change is made and saved under one gate.</summary>
    private void SaveLocal(Func<LocalBridgeState, LocalBridgeState> change)
    {
        // Without the lock, a discovery save and a sync save running at once could each start from
        // the old state and drop the other's change.
        lock (_localGate)
        {
            _local = change(_local);
            _localState.Save(_local);
        }
    }

    /// <summary>
    /// Copies each agent instance into app state. A null list gives an empty array, and a null
    /// display name becomes an empty string.
    /// </summary>
    private static ImmutableArray<BridgeInstanceState> Project(AgentSnapshot snapshot) =>
        [.. (snapshot.Instances ?? []).Select(instance => new BridgeInstanceState
        {
            InstanceId = instance.InstanceId,
            DisplayName = instance.DisplayName ?? string.Empty,
            Product = instance.Product,
            Kind = instance.Kind,
            Status = instance.Status,
            Port = instance.Port,
            SizeBytes = instance.SizeBytes,
            ContentFingerprint = instance.ContentFingerprint,
            SnapshotRevision = instance.SnapshotRevision,
            ProtocolVersion = instance.ProtocolVersion,
            Capabilities = new BridgeInstanceCapabilities(instance.Capabilities.CanInspect, instance.Capabilities.CanExport, instance.Capabilities.CanClone),
            LocalPath = instance.LocalPath,
        })];
}
