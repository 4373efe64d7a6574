/*
 * Presents one account clone request as a bindable row. It holds the latest request, the shared
 * clone state and the local device id, and computes every display string, progress value and
 * action flag from them on each read rather than storing them. Action flags combine the request
 * status string with whether the local device id matches the request's source or target id,
 * compared case-insensitively. Progress values apply only when the shared progress record carries
 * this row's request id. Update swaps all three inputs and then raises change notifications for
 * each public property, since the bound values change without their own setters firing.
 */
using InstanceControl.Windows.App.Resources;
using InstanceControl.Windows.Core;

namespace InstanceControl.Windows.App.ViewModels;

public sealed class CloneRequestRowViewModel : ObservableObject
{
    private AccountDeviceCloneRequest _request;
    private WindowsCloneState _cloneState;
    private string _localDeviceId;
    private string _peerPairingCode = string.Empty;

    public CloneRequestRowViewModel(
        AccountDeviceCloneRequest request,
        WindowsCloneState cloneState,
        string localDeviceId)
    {
        _request = request;
        _cloneState = cloneState;
        _localDeviceId = localDeviceId;
    }

    public string Id => _request.Id;
    public string Title => Normalize(_request.SourceIdeTitle, AppStrings.CloneProjectFallback);
    /// <summary>
    /// Blank or missing parts are dropped before joining, so a product "X" with an empty
    /// application name gives just "X" with no separator.
    /// </summary>
    public string Subtitle => string.Join(
        " · ",
        new[] { NormalizeOptional(_request.SourceIdeProduct), NormalizeOptional(_request.SourceIdeApplicationName) }
            .OfType<string>());

    /// <summary>
    /// The switch compares status strings exactly, so an unlisted or differently cased status shows
    /// the unknown label.
    /// </summary>
    public string StatusText => _request.Status switch
    {
        "pending_source_acceptance" => AppStrings.CloneStatusApprovalRequired,
        "pending_target_acceptance" => AppStrings.CloneStatusTargetApproval,
        "ready_for_transfer" => AppStrings.CloneStatusReady,
        "transfer_started" => AppStrings.CloneStatusTransferStarted,
        "transfer_completed" => AppStrings.CloneStatusTransferCompleted,
        "completed" => AppStrings.CloneStatusCompleted,
        "rejected" => AppStrings.CloneStatusRejected,
        "cancelled" => AppStrings.CloneStatusCancelled,
        "expired" => AppStrings.CloneStatusExpired,
        "failed" => AppStrings.CloneStatusFailed,
        _ => AppStrings.UnknownLabel
    };

    public string Description => _request.Status switch
    {
        "pending_source_acceptance" => AppStrings.CloneApprovalDescription,
        "ready_for_transfer" => AppStrings.CloneReadyDescription,
        _ => AppStrings.CloneRequestDescription
    };

    public bool DatabaseTransferRequested => _request.DatabaseTransferRequested;

    public string DatabaseStatus => _request.DatabaseTransferRequested
        ? AppStrings.CloneDatabaseStatus(_request.DatabaseTransferStatus)
        : string.Empty;

    public string PeerPairingCode
    {
        get => _peerPairingCode;
        set
        {
            // Input is cut to its first 64 characters and null becomes empty. CanAccept is
            // re-raised because it validates this code.
            var normalized = value?.Length > 64 ? value[..64] : value ?? string.Empty;
            if (SetProperty(ref _peerPairingCode, normalized))
                OnPropertyChanged(nameof(CanAccept));
        }
    }

    /// <summary>
    /// The busy id lives in the shared state, so at most one row with a matching id reports busy.
    /// </summary>
    public bool IsBusy => _cloneState.BusyRequestId == Id;
    public bool NeedsPeerPairingCode =>
        IsLocalSource && _request.Status == "pending_source_acceptance";
    public bool CanAccept =>
        NeedsPeerPairingCode && !IsBusy && CanNormalizePairingCode(PeerPairingCode);
    public bool CanPrepare =>
        IsLocalSource && _request.Status == "ready_for_transfer" && !IsBusy;
    public bool CanReject => IsLocalParticipant &&
        _request.Status is "pending_source_acceptance" or "pending_target_acceptance" or "ready_for_transfer"
        && !IsBusy;
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a busy row can always be cancelled, whatever its status
    /// or whether this device takes part.
    /// </summary>
    public bool CanCancel => IsBusy || IsLocalParticipant &&
        _request.Status is "pending_source_acceptance" or "pending_target_acceptance" or "ready_for_transfer"
            or "transfer_started" or "transfer_completed";

    public bool HasProgress => _cloneState.Progress?.RequestId == Id;
    public bool IsProgressIndeterminate =>
        HasProgress && _cloneState.Progress?.FractionCompleted is null;
    /// <summary>
    /// A fraction of 0.425 gives 42.5; a null fraction gives 0, and values outside 0 to 1 are
    /// clamped to the 0 to 100 range.
    /// </summary>
    public double ProgressPercent => Math.Clamp(
        (_cloneState.Progress?.FractionCompleted ?? 0) * 100d,
        0d,
        100d);
    public string ProgressMessage => HasProgress
        ? Normalize(_cloneState.Progress?.Message, AppStrings.CloneWorking)
        : string.Empty;

    public string AccessibleDescription => string.Join(
        ", ",
        new[] { Title, Subtitle, StatusText, Description }.Where(value => !string.IsNullOrWhiteSpace(value)));

    internal void Update(
        AccountDeviceCloneRequest request,
        WindowsCloneState cloneState,
        string localDeviceId)
    {
        _request = request;
        _cloneState = cloneState;
        _localDeviceId = localDeviceId;
        // The field is cleared directly without its own notification because RaiseAllProperties
        // below reports PeerPairingCode anyway.
        if (!NeedsPeerPairingCode)
            _peerPairingCode = string.Empty;

        RaiseAllProperties();
    }

    private bool IsLocalSource =>
        _request.SourceDeviceId.Equals(_localDeviceId, StringComparison.OrdinalIgnoreCase);

    private bool IsLocalParticipant => IsLocalSource ||
        _request.TargetDeviceId.Equals(_localDeviceId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The normalized result is discarded; only an ArgumentException counts as invalid, and any
    /// other exception propagates to the caller.
    /// </summary>
    private static bool CanNormalizePairingCode(string value)
    {
        try
        {
            WindowsCloneWorkerClient.NormalizePairingCode(value);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private void RaiseAllProperties() => OnPropertiesChanged(
        nameof(Id),
        nameof(Title),
        nameof(Subtitle),
        nameof(StatusText),
        nameof(Description),
        nameof(DatabaseTransferRequested),
        nameof(DatabaseStatus),
        nameof(PeerPairingCode),
        nameof(IsBusy),
        nameof(NeedsPeerPairingCode),
        nameof(CanAccept),
        nameof(CanPrepare),
        nameof(CanReject),
        nameof(CanCancel),
        nameof(HasProgress),
        nameof(IsProgressIndeterminate),
        nameof(ProgressPercent),
        nameof(ProgressMessage),
        nameof(AccessibleDescription));

    /// <summary>
    /// Whitespace-only or null input trims to empty and so yields the fallback.
    /// </summary>
    private static string Normalize(string? value, string fallback)
    {
        var normalized = value?.Trim();
        return string.IsNullOrEmpty(normalized) ? fallback : normalized;
    }

    private static string? NormalizeOptional(string? value)
    {
        var normalized = value?.Trim();
        return string.IsNullOrEmpty(normalized) ? null : normalized;
    }
}
