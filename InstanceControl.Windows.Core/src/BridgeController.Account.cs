/*
 * Runs the controller's account flows against the account client and pushes every visible change
 * through Update. Legal documents are held in _legalSnapshot, refreshed one at a time behind
 * _legalGate, and checked again before registration and before the legal review. Registration
 * continuation and pending sign-in approval are each polled in a background task that is started
 * without awaiting. Both polls draw their token from the single _accountWork source, so starting
 * or ending one stops whichever poll was running. Security calls and revocation go through
 * AuthorizedAsync, and revoking the current session ends in sign-out.
 */
namespace InstanceControl.Windows.Core;

/// <summary>
/// Account jobs: the legal documents, create account with activation and automatic sign-in,
/// activation resend, password recovery, sign-in approval, the legal review and account security.
/// </summary>
public sealed partial class BridgeController
{
    private const string DocumentsUnverifiedMessage = "The documents could not be verified online. Retry when you are connected.";
    private const string DocumentsUnavailableMessage = "The Terms of Use and Privacy Policy could not be loaded. Retry when you are connected.";

    /// <summary>
    /// Allows one refresh at a time; a second caller waits and then works from the snapshot the
    /// first one stored.
    /// </summary>
    private readonly SemaphoreSlim _legalGate = new(1, 1);
    private AccountLegalDocumentSnapshot? _legalSnapshot;
    private AccountPendingLogin? _pendingLogin;
    /// <summary>
    /// Token source of the one running poll; it is swapped and cancelled only through
    /// RestartAccountWork and CancelAccountWork.
    /// </summary>
    private CancellationTokenSource? _accountWork;

    public async Task RefreshLegalDocumentsAsync(CancellationToken cancellationToken = default)
    {
        await _legalGate.WaitAsync(cancellationToken);
        try
        {
            Update(state => state with { IsLegalDocumentsLoading = true });
            var held = _legalSnapshot;
            try
            {
                // The held tag lets the service answer 304 when nothing has changed.
                var result = await _api.GetLegalDocumentsAsync(held?.EntityTag, cancellationToken);
                // A result without documents means unchanged. GetLegalDocumentsAsync returns that
                // only when a tag was sent, so held is set here, and only its provenance is
                // refreshed. New documents count as ServiceUpdated only when a held copy had a
                // different identity; a first load or a reply with the same identity is
                // ServiceVerified.
                _legalSnapshot = result.Documents is null
                    ? held! with { Provenance = AccountLegalDocumentProvenance.ServiceVerified }
                    : new AccountLegalDocumentSnapshot(
                        result.Documents,
                        held is not null && held.Documents.Identity != result.Documents.Identity
                            ? AccountLegalDocumentProvenance.ServiceUpdated
                            : AccountLegalDocumentProvenance.ServiceVerified,
                        result.EntityTag);
            }
            catch (AccountApiException)
            {
                // A failed fetch keeps the last copy but marks it Retained, which later blocks the
                // legal acknowledgement; with nothing held, the snapshot stays null.
                _legalSnapshot = held is null ? null : held with { Provenance = AccountLegalDocumentProvenance.Retained };
            }

            var snapshot = _legalSnapshot;
            Update(state => state with
            {
                IsLegalDocumentsLoading = false,
                LegalDocuments = snapshot?.Documents,
                LegalDocumentDisplayState = snapshot?.Provenance switch
                {
                    null => null,
                    AccountLegalDocumentProvenance.ServiceVerified => AccountLegalDocumentDisplayState.Current,
                    AccountLegalDocumentProvenance.ServiceUpdated => AccountLegalDocumentDisplayState.UpdatedAccepted,
                    _ => AccountLegalDocumentDisplayState.OnlineVerificationRequired,
                },
                LegalDocumentsMessage = snapshot is null ? DocumentsUnavailableMessage
                    : snapshot.Provenance == AccountLegalDocumentProvenance.Retained ? DocumentsUnverifiedMessage : null,
                LegalDocumentsRevision = state.LegalDocuments?.Identity == snapshot?.Documents.Identity
                    ? state.LegalDocumentsRevision
                    : state.LegalDocumentsRevision + 1,
            });
        }
        finally
        {
            _legalGate.Release();
        }
    }

    public async Task<bool> CreateAccountAsync(string email, string password, AccountLegalAcknowledgement? acknowledgement, CancellationToken cancellationToken = default)
    {
        // Registration needs an acknowledgement of exactly the documents held now; a missing
        // snapshot or a mismatch stops here before any call is made.
        if (acknowledgement is null || _legalSnapshot is null || !acknowledgement.Matches(_legalSnapshot.Documents))
        {
            Update(state => state with { ErrorMessage = "Review and confirm the current Terms of Use and Privacy Policy.", AuthenticationErrorKind = null });
            return false;
        }

        Update(state => state with { IsBusy = true, ErrorMessage = null, AuthenticationErrorKind = null });
        try
        {
            var handle = await _api.RegisterAsync(email, password, acknowledgement, Device, cancellationToken);
            Update(state => state with
            {
                RegistrationActivation = new BridgeRegistrationActivationState(
                    email,
                    $"We sent an activation link to {email}. Open it, and Instance Control signs you in here by itself.",
                    true,
                    handle.ExpiresAt),
            });
            // Replaces any running poll with the registration poll. The task is not awaited, so
            // the method returns while activation is awaited in the background.
            var work = RestartAccountWork();
            _ = PollRegistrationAsync(handle, work);
            return true;
        }
        catch (AccountApiException exception)
        {
            Update(state => state with { ErrorMessage = exception.Message, AuthenticationErrorKind = exception.Kind });
            // Rejected covers the legal_documents_changed reply, so the documents are read again
            // for a fresh review; CancellationToken.None keeps this refresh from being cut off by
            // the caller's token.
            if (exception.Kind == AccountApiErrorKind.Rejected)
                await RefreshLegalDocumentsAsync(CancellationToken.None);
            return false;
        }
        finally
        {
            Update(state => state with { IsBusy = false });
        }
    }

    /// <summary>
    /// Stops the background poll and removes the activation banner so the user can sign in by hand;
    /// nothing here needs to be awaited.
    /// </summary>
    public Task CancelRegistrationContinuationForManualSignInAsync(CancellationToken cancellationToken = default)
    {
        CancelAccountWork();
        Update(state => state with { RegistrationActivation = null });
        return Task.CompletedTask;
    }

    private async Task PollRegistrationAsync(AccountRegistrationHandle handle, CancellationToken cancellationToken)
    {
        // Delays below one second, including zero or negative values from the service, are raised
        // to one second.
        var delay = TimeSpan.FromSeconds(Math.Max(1, handle.PollAfterSeconds));
        try
        {
            while (true)
            {
                await Task.Delay(delay, cancellationToken);
                AccountRegistrationContinuationStatusResult result;
                try
                {
                    result = await _api.GetRegistrationContinuationAsync(handle, cancellationToken);
                }
                catch (AccountApiException exception) when (exception.Kind is AccountApiErrorKind.Transport or AccountApiErrorKind.Server)
                {
                    // Network and server errors are retried after the same delay; other API errors
                    // leave the loop and show their message.
                    continue;
                }

                if (result.Authentication is { } session)
                {
                    // Passes CancellationToken.None so completing the sign-in is not cut short
                    // when the poll's own token is later cancelled.
                    await CompleteSignInAsync(session, CancellationToken.None);
                    return;
                }

                if (result.SignInRequired)
                {
                    // The banner stays but stops waiting and asks for a manual sign-in; if it was
                    // already dismissed, it stays null.
                    Update(state => state with
                    {
                        RegistrationActivation = state.RegistrationActivation is { } activation
                            ? activation with { IsWaitingForAutomaticSignIn = false, Message = "Sign in with your email and password to continue." }
                            : null,
                    });
                    return;
                }

                // A pending reply without a delay means the next poll comes after one second.
                delay = TimeSpan.FromSeconds(Math.Max(1, result.PollAfterSeconds ?? 1));
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (AccountApiException exception)
        {
            // Cancellation ends the poll silently; any other API error is shown.
            Update(state => state with { ErrorMessage = exception.Message });
        }
    }

    /// <summary>
    /// API errors are not caught here and reach the caller.
    /// </summary>
    public async Task ResendActivationEmailAsync(string email, string password, CancellationToken cancellationToken = default)
    {
        await _api.ResendActivationAsync(new AccountActivationResendRequest(email, password), cancellationToken);
        // The same message is shown after every successful call, since the reply carries no
        // detail.
        Update(state => state with
        {
            ErrorMessage = "If the account still needs activation, a new activation link was sent to your email.",
            AuthenticationErrorKind = null,
        });
    }

    public Task<AccountPasswordRecoveryResponse> RequestPasswordRecoveryAsync(string email, CancellationToken cancellationToken = default) =>
        _api.RequestPasswordRecoveryAsync(new AccountPasswordRecoveryRequest(email), cancellationToken);

    /// <summary>
    /// Stores the pending request, shows it, and replaces any running poll, including a
    /// registration poll, with polling for approval.
    /// </summary>
    private void StartPendingLogin(AccountPendingLogin pending)
    {
        _pendingLogin = pending;
        Update(state => state with { PendingLogin = PendingState(pending) });
        var work = RestartAccountWork();
        _ = PollPendingLoginAsync(pending, work);
    }

    /// <summary>
    /// Each delivery flag is true only when its fallback value is exactly "sent"; a missing
    /// FallbackDelivery gives false for both.
    /// </summary>
    private static BridgePendingLoginState PendingState(AccountPendingLogin pending) => new(
        pending.Id,
        pending.ExpiresAt,
        pending.PollAfterSeconds,
        [.. pending.AvailableMethods],
        pending.FallbackDelivery?.Email == "sent",
        pending.FallbackDelivery?.Telegram == "sent");

    private async Task PollPendingLoginAsync(AccountPendingLogin pending, CancellationToken cancellationToken)
    {
        try
        {
            while (true)
            {
                // Unlike the registration poll, this one keeps the interval from the pending login
                // for its whole life.
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, pending.PollAfterSeconds)), cancellationToken);
                // Expiry is checked locally first, so an expired request ends without another
                // call.
                if (pending.ExpiresAt <= DateTimeOffset.UtcNow)
                {
                    EndPendingLogin("The sign-in request expired. Sign in again.");
                    return;
                }

                try
                {
                    // A result without a session is still pending, and the loop waits again;
                    // transport and server errors are also treated as pending.
                    var result = await _api.GetPendingLoginStatusAsync(StatusRequest(pending), cancellationToken);
                    if (result.Authentication is { } session)
                    {
                        await CompleteSignInAsync(session, CancellationToken.None);
                        return;
                    }
                }
                catch (AccountApiException exception) when (exception.Kind is AccountApiErrorKind.Transport or AccountApiErrorKind.Server)
                {
                }
                catch (AccountApiException exception)
                {
                    // Any other API error ends the request: a 403 reads as denied, and anything
                    // else, such as a 410, reads as expired.
                    EndPendingLogin(PendingEndMessage(exception));
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public async Task DecidePendingLoginByEmailAsync(string confirmationCode, bool approve, CancellationToken cancellationToken = default)
    {
        // Needs a request stored by StartPendingLogin; a missing secret is sent as an empty
        // string.
        var pending = _pendingLogin ?? throw new InvalidOperationException("No sign-in request is waiting.");
        AccountPendingLoginDecisionResult result;
        try
        {
            result = await _api.DecidePendingLoginByEmailAsync(
                new AccountPendingLoginEmailDecisionRequest(pending.Id, pending.Secret ?? string.Empty, confirmationCode, approve),
                cancellationToken);
        }
        catch (AccountApiException exception) when (exception.StatusCode is System.Net.HttpStatusCode.Gone or System.Net.HttpStatusCode.NotFound)
        {
            // A request the service no longer knows (410 or 404) is ended locally; other API
            // errors reach the caller.
            EndPendingLogin(PendingEndMessage(exception));
            return;
        }

        // Here the caller's token governs completing the sign-in, unlike in the polls. A reply
        // without a session ends the request with the denied message.
        if (result.Authentication is { } session)
            await CompleteSignInAsync(session, cancellationToken);
        else
            EndPendingLogin("The sign-in request was denied.");
    }

    public async Task CancelPendingLoginAsync(CancellationToken cancellationToken = default)
    {
        // Nothing is sent when no request is stored, and the local state is cleared either way.
        if (_pendingLogin is { } pending)
        {
            try
            {
                await _api.CancelPendingLoginAsync(StatusRequest(pending), cancellationToken);
            }
            catch (AccountApiException)
            {
                // The request ends here either way; the service lets it expire.
            }
        }
        EndPendingLogin(null);
    }

    private static AccountPendingLoginStatusRequest StatusRequest(AccountPendingLogin pending) =>
        new(pending.Id, pending.Secret ?? string.Empty);

    private static string PendingEndMessage(AccountApiException exception) =>
        exception.StatusCode == System.Net.HttpStatusCode.Forbidden
            ? "The sign-in request was denied."
            : "The sign-in request expired. Sign in again.";

    /// <summary>
    /// Also stops whichever poll is running, since both polls share _accountWork; a null message
    /// clears the error.
    /// </summary>
    private void EndPendingLogin(string? message)
    {
        CancelAccountWork();
        _pendingLogin = null;
        Update(state => state with { PendingLogin = null, ErrorMessage = message });
    }

    /// <summary>
    /// Only one poll token is live at a time: the old source is cancelled before the new one is
    /// stored.
    /// </summary>
    private CancellationToken RestartAccountWork()
    {
        CancelAccountWork();
        var work = new CancellationTokenSource();
        _accountWork = work;
        return work.Token;
    }

    /// <summary>
    /// Exchange takes the source out atomically, so when two callers race, only one of them cancels
    /// it.
    /// </summary>
    private void CancelAccountWork() => Interlocked.Exchange(ref _accountWork, null)?.Cancel();

    public async Task AcknowledgeLegalDocumentsAsync(CancellationToken cancellationToken = default)
    {
        // An acknowledgement needs both the review from account access and documents confirmed
        // online; a Retained copy counts as no documents.
        var review = State.AccountAccess?.LegalReview;
        var documents = _legalSnapshot is { Provenance: not AccountLegalDocumentProvenance.Retained } snapshot ? snapshot.Documents : null;
        var acknowledgement = review is null || documents is null ? null : AccountLegalReviewAcknowledgement.Create(documents, review);
        // A missing review, documents not confirmed online, or a null result from Create asks the
        // user to review again and reloads the documents.
        if (acknowledgement is null)
        {
            Update(state => state with { ErrorMessage = "The documents under review have changed. Review them again." });
            await RefreshLegalDocumentsAsync(CancellationToken.None);
            return;
        }

        Update(state => state with { IsBusy = true, ErrorMessage = null });
        try
        {
            // Runs through AuthorizedAsync; the returned access is stored in state and then
            // applied.
            var access = await AuthorizedAsync(token => _api.AcknowledgeLegalReviewAsync(acknowledgement, token), cancellationToken);
            Update(state => state with { AccountAccess = access.Access });
            await ApplyAccessAsync(access.Access);
        }
        catch (AccountApiException exception)
        {
            Update(state => state with { ErrorMessage = exception.Message });
            // On Rejected with a live session, access and documents are read again so the next
            // review works from current data.
            if (exception.Kind == AccountApiErrorKind.Rejected && _session is not null)
            {
                var access = await AuthorizedAsync(_api.GetAccessAsync, CancellationToken.None);
                Update(state => state with { AccountAccess = access.Access });
                await RefreshLegalDocumentsAsync(CancellationToken.None);
            }
        }
        finally
        {
            Update(state => state with { IsBusy = false });
        }
    }

    public async Task RefreshAccountSecurityAsync(CancellationToken cancellationToken = default)
    {
        // The previous lists stay visible while loading.
        Update(state => state with { AccountSecurity = state.AccountSecurity with { IsLoading = true } });
        try
        {
            // The two lists are fetched one after the other. A failure in either keeps the old
            // lists with a message, and no partial update is stored.
            var sessions = await AuthorizedAsync(_api.GetSecuritySessionsAsync, cancellationToken);
            var events = await AuthorizedAsync(_api.GetSecurityEventsAsync, cancellationToken);
            Update(state => state with { AccountSecurity = new BridgeAccountSecurityState(false, null, [.. sessions.Sessions], [.. events.Events]) });
        }
        catch (AccountApiException exception)
        {
            Update(state => state with
            {
                AccountSecurity = state.AccountSecurity with { IsLoading = false, Message = $"Account security could not be loaded. {exception.Message}" },
            });
        }
    }

    public async Task RevokeAccountSessionAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        // Whether the session is this app's own comes from the last loaded list; an id not found
        // there counts as another session.
        var isCurrent = State.AccountSecurity.Sessions.Any(session => session.Id == sessionId && session.Current);
        await RevokeAsync(token => _api.RevokeSessionAsync(sessionId, token), isCurrent, cancellationToken);
    }

    /// <summary>
    /// Passed with includesCurrent false, so the app stays signed in and the lists are reloaded.
    /// </summary>
    public Task RevokeOtherAccountSessionsAsync(CancellationToken cancellationToken = default) =>
        RevokeAsync(token => _api.RevokeAllSessionsAsync(new AccountSecurityRevokeAllRequest(false), token), false, cancellationToken);

    /// <summary>
    /// Passed with includesCurrent true, so success ends in a local sign-out.
    /// </summary>
    public Task RevokeAllAccountSessionsAsync(CancellationToken cancellationToken = default) =>
        RevokeAsync(token => _api.RevokeAllSessionsAsync(new AccountSecurityRevokeAllRequest(true), token), true, cancellationToken);

    /// <summary>Revoking this app's own session signs it out; otherwise the lists are read again.</summary>
    private async Task RevokeAsync(Func<CancellationToken, Task<AccountSecurityRevokeResponse>> revoke, bool includesCurrent, CancellationToken cancellationToken)
    {
        try
        {
            // The revoke response is not used; only success or failure matters.
            await AuthorizedAsync(revoke, cancellationToken);
        }
        catch (AccountApiException exception)
        {
            Update(state => state with { AccountSecurity = state.AccountSecurity with { Message = $"The session could not be revoked. {exception.Message}" } });
            return;
        }

        if (includesCurrent)
        {
            // Product services are stopped and the cached sessions cleared before the signed-out
            // state is set.
            await StopProductServicesAsync();
            _sessions.Clear();
            SignedOut(null);
            return;
        }
        await RefreshAccountSecurityAsync(cancellationToken);
    }
}
