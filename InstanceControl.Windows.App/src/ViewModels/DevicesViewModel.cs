/*
 * Presents the bridge's app state for the Devices page. ApplyState stores each new BridgeAppState
 * and reconciles the instance, security and clone rows. It then raises change notifications for
 * the derived properties, each of which is computed from the stored state on read. Rescan and
 * sign-out report failures other than cancellation through PageMessage; open-folder reports any
 * failure there. The last-synced text is relative to the injected clock, so RefreshRelativeTime
 * re-raises it between states.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using InstanceControl.Windows.App.Resources;
using InstanceControl.Windows.Core;

namespace InstanceControl.Windows.App.ViewModels;

/// <summary>
/// The Devices page (this PC, its connection, its instances) and the Account Security page, both
/// fed from <see cref="BridgeAppState"/>.
/// </summary>
public sealed partial class DevicesViewModel : ObservableObject
{
    private readonly IBridgeController _controller;
    private readonly TimeProvider _clock;
    /// <summary>
    /// The initial state until the first ApplyState. The derived properties read from here.
    /// </summary>
    private BridgeAppState _state = BridgeAppState.Initial;
    /// <summary>
    /// True during SignOutAsync, so CanSignOut turns false and a second call returns early.
    /// </summary>
    private bool _isSigningOut;
    /// <summary>
    /// One page-level error line shared by rescan, open folder and sign out. The latest action
    /// overwrites it.
    /// </summary>
    private string? _pageMessage;

    /// <param name="clock">The clock for the relative last-synced text; null uses the system clock.</param>
    public DevicesViewModel(IBridgeController controller, TimeProvider? clock)
    {
        _controller = controller;
        _clock = clock ?? TimeProvider.System;
    }

    public ObservableCollection<InstanceRowViewModel> Instances { get; } = [];
    public ObservableCollection<AccountSecuritySessionRowViewModel> SecuritySessions { get; } = [];
    public ObservableCollection<AccountSecurityEventRowViewModel> SecurityEvents { get; } = [];

    public string DeviceName => _state.Device?.DisplayName ?? AppStrings.ThisPc;
    /// <summary>
    /// A missing device passes an empty version string to the presentation helper.
    /// </summary>
    public string ApplicationVersionText => AppStrings.ApplicationVersion(
        ApplicationVersionPresentation.UserFacingVersion(_state.Device?.ApplicationVersion ?? string.Empty));

    /// <summary>
    /// Any status not listed, including the starting one, shows the first-sync preparing text.
    /// </summary>
    public string ConnectionText => _state.Sync.Status switch
    {
        BridgeSyncStatus.Syncing => AppStrings.ConnectionSyncing,
        BridgeSyncStatus.Active => AppStrings.ConnectionActive,
        BridgeSyncStatus.Offline => AppStrings.ConnectionOffline,
        BridgeSyncStatus.AuthenticationRequired => AppStrings.ConnectionAuthenticationRequired,
        BridgeSyncStatus.NeedsAttention => AppStrings.BridgeNeedsAttention,
        _ => AppStrings.PreparingFirstSync,
    };

    public bool IsOffline => _state.Sync.Status == BridgeSyncStatus.Offline;
    /// <summary>
    /// Offline gets a fixed two-part text, and NeedsAttention shows the sync's own message. Every
    /// other status has no detail.
    /// </summary>
    public string ConnectionDetail => IsOffline
        ? $"{AppStrings.WaitingForNetwork}. {AppStrings.NetworkUnavailableDescription}"
        : _state.Sync.Status == BridgeSyncStatus.NeedsAttention ? _state.Sync.Message : string.Empty;
    public bool HasConnectionDetail => !string.IsNullOrWhiteSpace(ConnectionDetail);

    public string LastSyncedText
    {
        get
        {
            if (_state.LastSyncAt is not { } lastSync)
                return AppStrings.NotSyncedYet;
            // Age is measured against the injected clock. Under 10 s gives "just now", and under
            // 60 s gives whole seconds (42.7 s → 42). Under 60 minutes gives whole minutes (125 s
            // → 2). Anything older gives the local time. A lastSync in the future gives a negative
            // age, which reads as "just now".
            var age = _clock.GetUtcNow() - lastSync;
            return age.TotalSeconds < 10 ? AppStrings.LastSyncedJustNow
                : age.TotalSeconds < 60 ? AppStrings.LastSyncedSecondsAgo((int)age.TotalSeconds)
                : age.TotalMinutes < 60 ? AppStrings.LastSyncedMinutesAgo((int)age.TotalMinutes)
                : AppStrings.LastSyncedAt(lastSync.ToLocalTime());
        }
    }

    public bool IsScanning => _state.IsScanning;
    /// <summary>
    /// Rescan needs product access, no scan running, and discovery not stopped.
    /// </summary>
    public bool CanRescan => _state.ProductAccessGranted && !IsScanning && _state.Discovery.Status != BridgeDiscoveryStatus.Stopped;
    /// <summary>
    /// Patterns are checked in order, so Failed with a stale result matches before plain Failed.
    /// Ready without stale, and any status not listed, show nothing.
    /// </summary>
    public string DiscoveryMessage => _state.Discovery switch
    {
        { Status: BridgeDiscoveryStatus.Scanning } => AppStrings.DiscoveryScanning,
        { Status: BridgeDiscoveryStatus.Failed, IsStale: true } => AppStrings.DiscoveryFailedWithStaleResult,
        { Status: BridgeDiscoveryStatus.Failed } => AppStrings.DiscoveryFailedWithoutResult,
        { Status: BridgeDiscoveryStatus.StartFailed } => AppStrings.DiscoveryStartFailed,
        { Status: BridgeDiscoveryStatus.Ready, IsStale: true } => AppStrings.DiscoveryStaleRecovery,
        _ => string.Empty,
    };
    public bool HasDiscoveryMessage => DiscoveryMessage.Length > 0;
    public bool HasDiscoveryFailure => _state.Discovery.Status is BridgeDiscoveryStatus.Failed or BridgeDiscoveryStatus.StartFailed;
    /// <summary>
    /// A blank discovery message falls back to a generic text.
    /// </summary>
    public string DiscoveryFailureDetail => string.IsNullOrWhiteSpace(_state.Discovery.Message) ? AppStrings.DiscoveryFailedFallback : _state.Discovery.Message;
    public string DiscoveryStatusText => HasDiscoveryFailure ? AppStrings.ConnectionScanFailed : string.Empty;
    public string ScanRootsText => string.Join(", ", _state.ScanRoots);
    public bool HasScanRoots => !_state.ScanRoots.IsEmpty;

    public bool HasInstances => Instances.Count > 0;
    /// <summary>
    /// Hides the empty-list text while a scan may still fill the list.
    /// </summary>
    public bool ShowsNoInstances => !HasInstances && !IsScanning;
    public string InstanceCountText => AppStrings.InstanceCount(Instances.Count);
    /// <summary>
    /// Both counts rescan the rows on each read.
    /// </summary>
    public string RunningCountText => AppStrings.RunningCount(Instances.Count(row => row.IsRunning));
    public string StoppedCountText => AppStrings.StoppedCount(Instances.Count(row => row.IsStopped));

    public string? PageMessage
    {
        get => _pageMessage;
        private set
        {
            // SetProperty returns false for an unchanged value, so HasPageMessage notifies only on
            // a real change.
            if (SetProperty(ref _pageMessage, value))
                OnPropertyChanged(nameof(HasPageMessage));
        }
    }

    public bool HasPageMessage => !string.IsNullOrWhiteSpace(PageMessage);

    public bool CanSignOut => _state.IsAuthenticated && !_isSigningOut;

    public async Task RescanAsync(CancellationToken cancellationToken = default)
    {
        if (!CanRescan)
            return;
        // Clears the old page message before trying.
        PageMessage = null;
        try
        {
            await _controller.RescanAsync(cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation propagates. Any other failure shows the discovery-start text.
            PageMessage = AppStrings.DiscoveryStartFailed;
        }
    }

    public void OpenFolder(InstanceRowViewModel row)
    {
        // Rows without a local path do nothing.
        if (row.LocalPath is null)
            return;
        try
        {
            // The system's file manager opens the folder.
            Process.Start(new ProcessStartInfo(row.LocalPath) { UseShellExecute = true })?.Dispose();
            // A successful open clears an earlier error.
            PageMessage = null;
        }
        catch (Exception)
        {
            // Any failure to start the shell shows the open-folder failure text.
            PageMessage = AppStrings.OpenFolderFailed;
        }
    }

    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        if (!CanSignOut)
            return;
        // Set and notified before awaiting, so the sign-out button disables during the call.
        _isSigningOut = true;
        OnPropertyChanged(nameof(CanSignOut));
        try
        {
            await _controller.SignOutAsync(cancellationToken);
            // Reached only when sign-out completes without throwing.
            PageMessage = null;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            PageMessage = AppStrings.SignOutFailed;
        }
        finally
        {
            // In finally, so the flag resets even on cancellation, which is rethrown.
            _isSigningOut = false;
            OnPropertyChanged(nameof(CanSignOut));
        }
    }

    /// <summary>
    /// Only notifies; LastSyncedText reads the clock when it is next read.
    /// </summary>
    public void RefreshRelativeTime() => OnPropertyChanged(nameof(LastSyncedText));

    public void ApplyState(BridgeAppState state)
    {
        // A null state throws before anything is replaced.
        ArgumentNullException.ThrowIfNull(state);
        _state = state;
        // Rows are synced before the notifications, so the count properties read the new rows.
        SyncInstances(state);
        SyncSecurity(state.AccountSecurity);
        ApplyCloneState(state);
        OnPropertiesChanged(
            nameof(DeviceName),
            nameof(ApplicationVersionText),
            nameof(ConnectionText),
            nameof(IsOffline),
            nameof(ConnectionDetail),
            nameof(HasConnectionDetail),
            nameof(LastSyncedText),
            nameof(IsScanning),
            nameof(CanRescan),
            nameof(DiscoveryMessage),
            nameof(HasDiscoveryMessage),
            nameof(HasDiscoveryFailure),
            nameof(DiscoveryFailureDetail),
            nameof(DiscoveryStatusText),
            nameof(ScanRootsText),
            nameof(HasScanRoots),
            nameof(HasInstances),
            nameof(ShowsNoInstances),
            nameof(InstanceCountText),
            nameof(RunningCountText),
            nameof(StoppedCountText),
            nameof(CanSignOut));
        // The security properties are raised through their own helper.
        OnSecurityPropertiesChanged();
    }

    /// <summary>Rows are kept by instance id, so a rescan updates rows in place.</summary>
    private void SyncInstances(BridgeAppState state)
    {
        // The discovery's staleness is applied to every row, whether new or updated.
        var isStale = state.Discovery.IsStale;
        SyncRows(
            Instances,
            state.Instances,
            row => row.Id,
            instance => instance.InstanceId,
            instance => new InstanceRowViewModel(instance, isStale),
            (row, instance) => row.Update(instance, isStale));
    }

    /// <summary>
    /// Updates the rows whose id is still there in place, and replaces the list's contents only when
    /// its members or their order change, so a bound list keeps its rows (and their inputs) across states.
    /// </summary>
    private static void SyncRows<TRow, TItem>(
        ObservableCollection<TRow> rows,
        IEnumerable<TItem> items,
        Func<TRow, string> rowId,
        Func<TItem, string> itemId,
        Func<TItem, TRow> create,
        Action<TRow, TItem> update)
    {
        // Uses ordinal comparison, so ids differing only in case map to different rows.
        // ToDictionary throws if two existing rows share an id.
        var existing = rows.ToDictionary(rowId, StringComparer.Ordinal);
        // Each item reuses its row by id and updates it, or gets a new row. ToList runs this at
        // once, so updates apply even when the collection is not replaced.
        var next = items.Select(item =>
        {
            if (!existing.TryGetValue(itemId(item), out var row))
                return create(item);
            update(row, item);
            return row;
        }).ToList();
        // Uses the row type's default equality. Ids [a,b] → [a,b] with changed data only updates
        // in place. Ids [a,b] → [b,a] clears and refills with the same row objects.
        if (rows.SequenceEqual(next))
            return;
        rows.Clear();
        foreach (var row in next)
            rows.Add(row);
    }

    /// <summary>
    /// A partial method declaration implemented in the clone part. Without an implementation, the
    /// call in ApplyState would compile away.
    /// </summary>
    partial void ApplyCloneState(BridgeAppState state);
}
