/*
 * Adds the clone section to the devices view model. It holds the latest clone state from the
 * bridge, keeps one row per clone request, and routes copy, refresh, accept, reject, cancel and
 * prepare to the controller. Each row action first checks that row's own flag and returns a
 * completed task when the flag is false. A failed action leaves a message that is shown ahead of
 * the state's own message until the next action clears it. ApplyState calls ApplyCloneState with
 * each new state.
 */
using System.Collections.ObjectModel;
using Avalonia.Input.Platform;
using InstanceControl.Windows.App.Resources;
using InstanceControl.Windows.Core;

namespace InstanceControl.Windows.App.ViewModels;

/// <summary>The clone section: this PC's pairing code and the clone requests with their actions.</summary>
public sealed partial class DevicesViewModel
{
    /// <summary>
    /// Starts as the unavailable state, so the section's properties read consistently before the
    /// first ApplyState.
    /// </summary>
    private WindowsCloneState _clone = WindowsCloneState.Unavailable;
    /// <summary>
    /// Failure text from the last action. It takes precedence over the state's message in
    /// CloneMessage.
    /// </summary>
    private string? _cloneActionMessage;
    /// <summary>
    /// Switches the copy button to its copied label. It is reset when the local identity object
    /// changes.
    /// </summary>
    private bool _isPairingCodeCopied;

    public ObservableCollection<CloneRequestRowViewModel> CloneRequests { get; } = [];
    public bool IsCloneAvailable => _clone.IsAvailable;
    /// <summary>
    /// Shows a placeholder text while there is no local identity.
    /// </summary>
    public string PairingCode => _clone.LocalIdentity?.PairingCode ?? AppStrings.CloneUnavailable;
    public bool HasCloneRequests => CloneRequests.Count > 0;
    public string CopyPairingCodeLabel => _isPairingCodeCopied ? AppStrings.ClonePairingCodeCopiedAction : AppStrings.CloneCopyPairingCodeAction;
    public string CopyPairingCodeAutomationName => _isPairingCodeCopied ? AppStrings.ClonePairingCodeCopiedAutomation : AppStrings.CloneCopyPairingCodeAutomation;
    public string? CloneMessage => _cloneActionMessage ?? _clone.Message;
    public bool HasCloneMessage => !string.IsNullOrWhiteSpace(CloneMessage);
    /// <summary>
    /// Reads _state from the main partial, so it only changes after ApplyState.
    /// </summary>
    public bool CanRefreshClones => _state.ProductAccessGranted;

    public async Task CopyPairingCodeAsync(IClipboard? clipboard)
    {
        // Does nothing when clone is unavailable or there is no clipboard. The view passes null
        // when it has no top level.
        if (!IsCloneAvailable || clipboard is null)
            return;
        await clipboard.SetTextAsync(_clone.LocalIdentity!.PairingCode);
        // Set only after the clipboard write completes; if that write throws, the label stays as
        // it was.
        _isPairingCodeCopied = true;
        OnPropertiesChanged(nameof(CopyPairingCodeLabel), nameof(CopyPairingCodeAutomationName));
    }

    public Task RefreshCloneRequestsAsync(CancellationToken cancellationToken = default) =>
        RunCloneActionAsync(_controller.RefreshCloneRequestsAsync, AppStrings.CloneRefreshFailed, cancellationToken);

    public Task AcceptCloneRequestAsync(CloneRequestRowViewModel row, CancellationToken cancellationToken = default) =>
        row.CanAccept
            ? RunCloneActionAsync(token => _controller.AcceptCloneRequestAsync(row.Id, row.PeerPairingCode, token), AppStrings.CloneAcceptFailed, cancellationToken)
            : Task.CompletedTask;

    public Task RejectCloneRequestAsync(CloneRequestRowViewModel row, CancellationToken cancellationToken = default) =>
        row.CanReject
            ? RunCloneActionAsync(token => _controller.RejectCloneRequestAsync(row.Id, token), AppStrings.CloneRejectFailed, cancellationToken)
            : Task.CompletedTask;

    public Task CancelCloneRequestAsync(CloneRequestRowViewModel row, CancellationToken cancellationToken = default) =>
        row.CanCancel
            ? RunCloneActionAsync(token => _controller.CancelCloneRequestAsync(row.Id, token), AppStrings.CloneCancelFailed, cancellationToken)
            : Task.CompletedTask;

    public Task PrepareCloneAsync(CloneRequestRowViewModel row, CancellationToken cancellationToken = default) =>
        row.CanPrepare
            ? RunCloneActionAsync(token => _controller.PrepareCloneAsync(row.Id, token), AppStrings.ClonePrepareFailed, cancellationToken)
            : Task.CompletedTask;

    private async Task RunCloneActionAsync(Func<CancellationToken, Task> action, string failure, CancellationToken cancellationToken)
    {
        // Clears the previous failure first, so a successful action leaves no stale error.
        SetCloneActionMessage(null);
        try
        {
            await action(cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The filter excludes cancellation, which propagates to the caller. Any other
            // exception is swallowed and shown as this action's failure text.
            SetCloneActionMessage(failure);
        }
    }

    private void SetCloneActionMessage(string? message)
    {
        _cloneActionMessage = message;
        OnPropertiesChanged(nameof(CloneMessage), nameof(HasCloneMessage));
    }

    /// <summary>Rows are kept by request id, so a typed peer code survives a poll.</summary>
    partial void ApplyCloneState(BridgeAppState state)
    {
        // Compares identities by reference, so a new identity object resets the copied label even
        // when its code text is the same.
        if (!ReferenceEquals(_clone.LocalIdentity, state.CloneState.LocalIdentity))
            _isPairingCodeCopied = false;
        _clone = state.CloneState;
        // Uses an empty string when there is no device. This value is passed to every row that is
        // created or updated.
        var localDeviceId = state.Device?.DeviceId ?? string.Empty;
        // Matches rows to requests by id. An existing row is updated in place, a new id gets a new
        // row, and an id that is gone is dropped.
        SyncRows(
            CloneRequests,
            _clone.Requests,
            row => row.Id,
            request => request.Id,
            request => new CloneRequestRowViewModel(request, _clone, localDeviceId),
            (row, request) => row.Update(request, _clone, localDeviceId));
        // Raised after the sync, so bindings read the new _clone and the new row count.
        OnPropertiesChanged(
            nameof(IsCloneAvailable),
            nameof(PairingCode),
            nameof(HasCloneRequests),
            nameof(CopyPairingCodeLabel),
            nameof(CopyPairingCodeAutomationName),
            nameof(CloneMessage),
            nameof(HasCloneMessage),
            nameof(CanRefreshClones));
    }
}
