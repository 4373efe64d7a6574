namespace InstanceControl.Windows.Core;

/// <summary>What went wrong in a call to the account service.</summary>
public enum AccountApiErrorKind
{
    Transport,
    InvalidCredentials,
    EmailVerificationRequired,
    RegistrationFailed,
    RateLimited,
    Unauthorized,
    Rejected,
    Server,
    InvalidResponse,
}

/// <summary>
/// How the public legal documents are shown. The sign-up form names the states Current and
/// UpdatedAccepted; the legal review names the same states Available and Stale.
/// </summary>
public enum AccountLegalDocumentDisplayState
{
    Current,
    UpdatedAccepted,
    OnlineVerificationRequired,
    Available = Current,
    Stale = UpdatedAccepted,
}

/// <summary>Where the held legal document pair comes from.</summary>
public enum AccountLegalDocumentProvenance
{
    /// <summary>The service confirmed the held pair just now.</summary>
    ServiceVerified,
    /// <summary>The service served a new pair that replaced the held one.</summary>
    ServiceUpdated,
    /// <summary>Only the held pair is there; the service could not be reached.</summary>
    Retained,
}

public enum BridgeSyncStatus
{
    SignedOut,
    Preparing,
    Syncing,
    Active,
    Offline,
    AuthenticationRequired,
    NeedsAttention,
}

public enum BridgeDiscoveryStatus
{
    Stopped,
    Scanning,
    Ready,
    Failed,
    StartFailed,
}

public enum DeviceSnapshotWireMode
{
    FlatCompatibility,
    SnapshotV1,
}

public enum WindowsCloneOperationStage
{
    Accepting,
    Preparing,
    Uploading,
    Completed,
    Failed,
}
