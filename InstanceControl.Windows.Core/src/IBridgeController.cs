namespace InstanceControl.Windows.Core;

/// <summary>What the app's view models ask of the bridge; the state is immutable and replaced whole.</summary>
public interface IBridgeController
{
    BridgeAppState State { get; }

    /// <summary>Raised after every state change, from any thread.</summary>
    event EventHandler<BridgeAppState>? StateChanged;

    Task StartAsync(CancellationToken cancellationToken = default);

    Task StopAsync(CancellationToken cancellationToken = default);

    Task SignInAsync(string email, string password, CancellationToken cancellationToken = default);

    /// <summary>Returns true when the service accepted the registration.</summary>
    Task<bool> CreateAccountAsync(string email, string password, AccountLegalAcknowledgement? acknowledgement, CancellationToken cancellationToken = default);

    Task ResendActivationEmailAsync(string email, string password, CancellationToken cancellationToken = default);

    Task RefreshLegalDocumentsAsync(CancellationToken cancellationToken = default);

    Task AcknowledgeLegalDocumentsAsync(CancellationToken cancellationToken = default);

    Task SignOutAsync(CancellationToken cancellationToken = default);

    Task RescanAsync(CancellationToken cancellationToken = default);

    Task RefreshAccountSecurityAsync(CancellationToken cancellationToken = default);

    Task RevokeAccountSessionAsync(string sessionId, CancellationToken cancellationToken = default);

    Task RevokeOtherAccountSessionsAsync(CancellationToken cancellationToken = default);

    Task RevokeAllAccountSessionsAsync(CancellationToken cancellationToken = default);

    Task RefreshCloneRequestsAsync(CancellationToken cancellationToken = default);

    /// <summary>Accepts a request of which this PC is the source, with the requesting device's pairing code.</summary>
    Task AcceptCloneRequestAsync(string requestId, string peerPairingCode, CancellationToken cancellationToken = default);

    Task RejectCloneRequestAsync(string requestId, CancellationToken cancellationToken = default);

    Task CancelCloneRequestAsync(string requestId, CancellationToken cancellationToken = default);

    /// <summary>Prepares the encrypted clone and uploads it.</summary>
    Task PrepareCloneAsync(string requestId, CancellationToken cancellationToken = default);
}

public interface IAccountPasswordRecoveryController
{
    Task<AccountPasswordRecoveryResponse> RequestPasswordRecoveryAsync(string email, CancellationToken cancellationToken = default);
}

public interface IAccountRegistrationContinuationController
{
    Task CancelRegistrationContinuationForManualSignInAsync(CancellationToken cancellationToken = default);
}

public interface IAccountLoginStepUpController
{
    Task DecidePendingLoginByEmailAsync(string confirmationCode, bool approve, CancellationToken cancellationToken = default);

    Task CancelPendingLoginAsync(CancellationToken cancellationToken = default);
}
