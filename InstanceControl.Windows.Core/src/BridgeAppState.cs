/*
 * Defines immutable records that describe the bridge state shown by the Windows UI: one top-level
 * app state and a list of per-instance records, each with its own capability flags. The app state
 * holds flags for authentication, busy, scanning and legal-document loading, plus the nested sync,
 * discovery, clone and account-security states. All properties are init-only, so a changed state
 * means building a new record. Two access flags are computed from other fields when read.
 */
using System.Collections.Immutable;

namespace InstanceControl.Windows.Core;

/// <summary>Represents an instance in the bridge state.</summary>
public sealed record BridgeInstanceState
{
    public required string InstanceId { get; init; }
    public required string DisplayName { get; init; }
    public required string Product { get; init; }
    public required string Kind { get; init; }
    public required string Status { get; init; }
    public int? Port { get; init; }
    public long? SizeBytes { get; init; }
    public string? ContentFingerprint { get; init; }
    public ulong SnapshotRevision { get; init; }
    public int ProtocolVersion { get; init; } = 1;
    /// <summary>
    /// By default only inspection is allowed; export and clone stay off unless the producer sets
    /// them.
    /// </summary>
    public BridgeInstanceCapabilities Capabilities { get; init; } = new(CanInspect: true, CanExport: false, CanClone: false);

    /// <summary>
    /// Kept out of JSON, so the local path is usable in process but never appears in serialized
    /// state.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? LocalPath { get; init; }
}

/// <summary>Describes operations available for an instance.</summary>
public sealed record BridgeInstanceCapabilities(
    bool CanInspect = true,
    bool CanExport = false,
    bool CanClone = false);

/// <summary>Top-level state returned to the Windows UI.</summary>
public sealed record BridgeAppState
{
    /// <summary>
    /// Starts with the authentication check running and every other flag false, with signed-out
    /// sync and stopped discovery.
    /// </summary>
    public static BridgeAppState Initial { get; } = new()
    {
        IsCheckingAuthentication = true,
    };

    public bool IsCheckingAuthentication { get; init; }
    public bool IsBusy { get; init; }
    public bool IsAuthenticated { get; init; }
    public bool IsScanning { get; init; }
    public string? ErrorMessage { get; init; }
    public AccountApiErrorKind? AuthenticationErrorKind { get; init; }
    public AccountLegalDocumentsResponse? LegalDocuments { get; init; }
    public AccountLegalDocumentDisplayState? LegalDocumentDisplayState { get; init; }
    public bool IsLegalDocumentsLoading { get; init; }
    public string? LegalDocumentsMessage { get; init; }
    public int LegalDocumentsRevision { get; init; }
    public AccountAccessStatus? AccountAccess { get; init; }
    public BridgePendingLoginState? PendingLogin { get; init; }
    public BridgeRegistrationActivationState? RegistrationActivation { get; init; }
    public BridgeDeviceState? Device { get; init; }
    public BridgeSyncState Sync { get; init; } = new(BridgeSyncStatus.SignedOut, null, 0);
    public BridgeDiscoveryState Discovery { get; init; } = new(BridgeDiscoveryStatus.Stopped, null, false);
    public DateTimeOffset? LastSyncAt { get; init; }
    /// <summary>
    /// Defaults to an empty array rather than a default ImmutableArray, which would throw when
    /// enumerated.
    /// </summary>
    public ImmutableArray<BridgeInstanceState> Instances { get; init; } = [];
    public ImmutableArray<string> ScanRoots { get; init; } = [];
    public WindowsCloneState CloneState { get; init; } = WindowsCloneState.Unavailable;
    public BridgeAccountSecurityState AccountSecurity { get; init; } = BridgeAccountSecurityState.Empty;

    /// <summary>
    /// True only when authenticated and the access status grants access; a null AccountAccess
    /// counts as not granted.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool ProductAccessGranted => IsAuthenticated && (AccountAccess?.AccessGranted ?? false);

    /// <summary>
    /// Unauthenticated state yields false even if the access status says review is required.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool LegalReviewRequired => IsAuthenticated && (AccountAccess?.LegalReview.Required ?? false);
}
