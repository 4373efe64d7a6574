/*
 * Adds account security to the devices view model. It mirrors the bridge's security state into
 * session and event rows. It exposes refresh and revoke actions gated by product access, loading
 * and a running revoke. A revoke sets a busy flag for its whole duration, which turns those gates
 * off. ApplyState calls SyncSecurity and then raises the security property changes.
 */
using InstanceControl.Windows.Core;

namespace InstanceControl.Windows.App.ViewModels;

/// <summary>The Account Security page: sessions and events, refresh and revocation.</summary>
public sealed partial class DevicesViewModel
{
    private BridgeAccountSecurityState _security = BridgeAccountSecurityState.Empty;
    /// <summary>
    /// True only while a RevokeAsync call is awaiting. While true, refresh and the bulk revoke
    /// actions are off.
    /// </summary>
    private bool _isRevoking;

    public bool IsSecurityLoading => _security.IsLoading;
    public string? SecurityMessage => _security.Message;
    public bool HasSecurityMessage => !string.IsNullOrWhiteSpace(SecurityMessage);
    public bool HasSecuritySessions => SecuritySessions.Count > 0;
    public bool HasSecurityEvents => SecurityEvents.Count > 0;
    public bool CanRefreshSecurity => _state.ProductAccessGranted && !IsSecurityLoading && !_isRevoking;
    /// <summary>
    /// Needs at least one revocable row that is not the current session.
    /// </summary>
    public bool CanRevokeOtherSessions => CanRefreshSecurity && SecuritySessions.Any(row => !row.Session.Current && row.CanRevoke);
    public bool CanRevokeAllSessions => CanRefreshSecurity && SecuritySessions.Any(row => row.CanRevoke);

    public Task RefreshAccountSecurityAsync(CancellationToken cancellationToken = default) =>
        CanRefreshSecurity ? _controller.RefreshAccountSecurityAsync(cancellationToken) : Task.CompletedTask;

    /// <summary>
    /// Gated on the row's own revocable flag. Otherwise it returns a completed task.
    /// </summary>
    public Task RevokeAccountSessionAsync(AccountSecuritySessionRowViewModel session, CancellationToken cancellationToken = default) =>
        session.CanRevoke ? RevokeAsync(token => _controller.RevokeAccountSessionAsync(session.Id, token), cancellationToken) : Task.CompletedTask;

    public Task RevokeOtherAccountSessionsAsync(CancellationToken cancellationToken = default) =>
        CanRevokeOtherSessions ? RevokeAsync(_controller.RevokeOtherAccountSessionsAsync, cancellationToken) : Task.CompletedTask;

    public Task RevokeAllAccountSessionsAsync(CancellationToken cancellationToken = default) =>
        CanRevokeAllSessions ? RevokeAsync(_controller.RevokeAllAccountSessionsAsync, cancellationToken) : Task.CompletedTask;

    private async Task RevokeAsync(Func<CancellationToken, Task> revoke, CancellationToken cancellationToken)
    {
        _isRevoking = true;
        // Raised before awaiting, so the refresh and revoke gates turn off immediately.
        OnSecurityPropertiesChanged();
        try
        {
            await revoke(cancellationToken);
        }
        finally
        {
            // In finally, so the flag clears even when the revoke throws. The exception still
            // reaches the caller.
            _isRevoking = false;
            OnSecurityPropertiesChanged();
        }
    }

    private void SyncSecurity(BridgeAccountSecurityState security)
    {
        // The same state object means there is nothing to update.
        if (ReferenceEquals(security, _security))
            return;
        // Rows are rebuilt only when either list differs from before. A state that changes only
        // loading or the message keeps the existing rows.
        var listsChanged = security.Sessions != _security.Sessions || security.Events != _security.Events;
        _security = security;
        if (!listsChanged)
            return;
        // Both lists are rebuilt wholesale here, not matched by id as instances and clone requests
        // are.
        SecuritySessions.Clear();
        foreach (var session in security.Sessions)
            SecuritySessions.Add(new AccountSecuritySessionRowViewModel(session));
        SecurityEvents.Clear();
        foreach (var securityEvent in security.Events)
            SecurityEvents.Add(new AccountSecurityEventRowViewModel(securityEvent));
    }

    private void OnSecurityPropertiesChanged() => OnPropertiesChanged(
        nameof(IsSecurityLoading),
        nameof(SecurityMessage),
        nameof(HasSecurityMessage),
        nameof(HasSecuritySessions),
        nameof(HasSecurityEvents),
        nameof(CanRefreshSecurity),
        nameof(CanRevokeOtherSessions),
        nameof(CanRevokeAllSessions));
}
