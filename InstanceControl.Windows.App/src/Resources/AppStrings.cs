using System.Globalization;
using System.Resources;

namespace InstanceControl.Windows.App.Resources;

/// <summary>Provides Windows shell text while preserving stable English behavior in tests and missing-resource fallback.</summary>
public static class AppStrings
{
    /// <summary>
    /// Satellite resources are looked up under this base name in this assembly. Renaming the
    /// namespace or the .resx file without updating it makes every lookup miss, so each caller
    /// silently shows its English fallback.
    /// </summary>
    private const string ResourceBaseName = "InstanceControl.Windows.App.Resources.Strings";

    /// <summary>
    /// A single shared instance caches resource sets per culture, so repeated property reads do not
    /// reload the resources.
    /// </summary>
    private static readonly ResourceManager ResourceManager = new(
        ResourceBaseName,
        typeof(AppStrings).Assembly);

    /// <summary>Gets or sets the culture used to select localized application text.</summary>
    public static CultureInfo Culture { get; set; }

    /// <summary>Gets the application name.</summary>
    public static string ApplicationName => Get("ApplicationName", "Instance Control");

    /// <summary>Gets the application-version label format.</summary>
    public static string ApplicationVersionFormat => Get("ApplicationVersionFormat", "Instance Control {0}");

    /// <summary>Gets the account-security panel description.</summary>
    public static string AccountSecurityDescription => Get(
        "AccountSecurityDescription",
        "Review sign-ins and remove account sessions you do not recognize.");

    /// <summary>Gets the account-security panel title.</summary>
    public static string AccountSecurityTitle => Get("AccountSecurityTitle", "Account Security");

    /// <summary>Gets the transient session-check heading.</summary>
    public static string AuthCheckingAccount => Get("AuthCheckingAccount", "Checking your account…");

    /// <summary>Gets the password-confirmation label.</summary>
    public static string AuthConfirmPasswordLabel => Get("AuthConfirmPasswordLabel", "Confirm password");

    /// <summary>Gets the alternate authentication-mode link for registration.</summary>
    public static string AuthCreateAccountAlternate => Get("AuthCreateAccountAlternate", "Create account");

    /// <summary>Gets the registration submission action.</summary>
    public static string AuthCreateAccountButton => Get("AuthCreateAccountButton", "Create Account");

    /// <summary>Gets the registration description.</summary>
    public static string AuthCreateAccountDescription => Get(
        "AuthCreateAccountDescription",
        "Create a personal Instance Control account.");

    /// <summary>Gets the registration failure message.</summary>
    public static string AuthCreateAccountFailed => Get(
        "AuthCreateAccountFailed",
        "The account could not be created. Check the details and try again.");

    /// <summary>Gets the registration heading.</summary>
    public static string AuthCreateAccountHeading => Get("AuthCreateAccountHeading", "Create account");

    /// <summary>Gets the account-email field label.</summary>
    public static string AuthEmailLabel => Get("AuthEmailLabel", "Email");

    /// <summary>Gets the account-email placeholder.</summary>
    public static string AuthEmailWatermark => Get("AuthEmailWatermark", "name@example.com");

    /// <summary>Gets the password-recovery action.</summary>
    public static string AuthForgotPassword => Get("AuthForgotPassword", "Forgot password?");

    /// <summary>Gets the authentication automation name.</summary>
    public static string AuthInProgressAutomation => Get("AuthInProgressAutomation", "Authentication in progress");

    /// <summary>Gets the invalid-email validation message.</summary>
    public static string AuthInvalidEmail => Get("AuthInvalidEmail", "Enter a valid email address.");

    /// <summary>Gets the required-confirmation validation message.</summary>
    public static string AuthPasswordConfirmationRequired => Get(
        "AuthPasswordConfirmationRequired",
        "Confirm your password.");

    /// <summary>Gets the inactive-account sign-in message.</summary>
    public static string AuthAccountNotActivated => Get(
        "AuthAccountNotActivated",
        "Your account is not activated. Use the activation link sent to your email.");

    /// <summary>Gets the activation resend failure message.</summary>
    public static string AuthActivationResendFailed => Get(
        "AuthActivationResendFailed",
        "The activation email could not be sent. Try again later.");

    /// <summary>Gets the password field label.</summary>
    public static string AuthPasswordLabel => Get("AuthPasswordLabel", "Password");

    /// <summary>Gets the password-length validation message.</summary>
    public static string AuthPasswordLength => Get(
        "AuthPasswordLength",
        "Use 15–256 characters for your password.");

    /// <summary>Gets the password-confirmation mismatch message.</summary>
    public static string AuthPasswordMismatch => Get("AuthPasswordMismatch", "Passwords do not match.");

    /// <summary>Gets the password-required validation message.</summary>
    public static string AuthPasswordRequired => Get("AuthPasswordRequired", "Enter your password.");

    /// <summary>Gets the successful request description.</summary>
    public static string AuthPasswordRecoveryCheckEmailDescription => Get(
        "AuthPasswordRecoveryCheckEmailDescription",
        "If an account exists for this address, the email contains a secure link for choosing a new password. The link expires in 30 minutes.");

    /// <summary>Gets the successful request title.</summary>
    public static string AuthPasswordRecoveryCheckEmailTitle => Get(
        "AuthPasswordRecoveryCheckEmailTitle",
        "Check Your Email");

    /// <summary>Gets the recovery-request description.</summary>
    public static string AuthPasswordRecoveryDescription => Get(
        "AuthPasswordRecoveryDescription",
        "Enter your account email. We will send a secure link if the account exists.");

    /// <summary>Gets the recovery request failure message.</summary>
    public static string AuthPasswordRecoveryFailed => Get(
        "AuthPasswordRecoveryFailed",
        "The reset link could not be requested. Try again later.");

    /// <summary>Gets the recovery form description.</summary>
    public static string AuthPasswordRecoveryFormTitle => Get(
        "AuthPasswordRecoveryFormTitle",
        "Send a password reset link");

    /// <summary>Gets the recovery offline message.</summary>
    public static string AuthPasswordRecoveryOffline => Get(
        "AuthPasswordRecoveryOffline",
        "Connect to the internet and try again.");

    /// <summary>Gets the recovery automation name.</summary>
    public static string AuthPasswordRecoveryProgress => Get(
        "AuthPasswordRecoveryProgress",
        "Password recovery in progress");

    /// <summary>Gets the recovery rate-limit message.</summary>
    public static string AuthPasswordRecoveryRateLimited => Get(
        "AuthPasswordRecoveryRateLimited",
        "Too many attempts. Wait a moment and try again.");

    /// <summary>Gets the sign-in navigation action after requesting recovery.</summary>
    public static string AuthPasswordRecoveryReturnToSignIn => Get(
        "AuthPasswordRecoveryReturnToSignIn",
        "Return to Sign In");

    /// <summary>Gets the second recovery submission action.</summary>
    public static string AuthPasswordRecoverySendAnother => Get(
        "AuthPasswordRecoverySendAnother",
        "Send Another Link");

    /// <summary>Gets the recovery submission action.</summary>
    public static string AuthPasswordRecoverySendLink => Get(
        "AuthPasswordRecoverySendLink",
        "Send Reset Link");

    /// <summary>Gets the recovery description.</summary>
    public static string AuthPasswordRecoverySubtitle => Get(
        "AuthPasswordRecoverySubtitle",
        "Secure recovery through your account email");

    /// <summary>Gets the recovery view title.</summary>
    public static string AuthPasswordRecoveryTitle => Get("AuthPasswordRecoveryTitle", "Recover Password");

    /// <summary>Gets the startup-restoration automation name.</summary>
    public static string AuthRestoringSessionAutomation => Get(
        "AuthRestoringSessionAutomation",
        "Restoring account session");

    /// <summary>Gets the resend action.</summary>
    public static string AuthResendActivationEmail => Get("AuthResendActivationEmail", "Resend activation email");

    /// <summary>Gets the label for the email still awaiting confirmation.</summary>
    public static string AuthRegistrationActivationEmailLabel => Get(
        "AuthRegistrationActivationEmailLabel",
        "Registration email");

    /// <summary>Gets the registration completion heading.</summary>
    public static string AuthRegistrationCheckEmailTitle => Get(
        "AuthRegistrationCheckEmailTitle",
        "Check your email");

    /// <summary>Gets the sign-in action shown after registration.</summary>
    public static string AuthRegistrationGoToSignIn => Get("AuthRegistrationGoToSignIn", "Go to Sign In");

    /// <summary>Gets the enumeration-resistant activation guidance.</summary>
    public static string AuthRegistrationInstructions => Get(
        "AuthRegistrationInstructions",
        "If this email isn't already registered, we'll send an activation link. Check your inbox and spam folder. If you already have an account, use Sign In instead.");

    /// <summary>Gets the message shown when automatic sign-in could not be cancelled after registration.</summary>
    public static string AuthRegistrationManualSignInFailed => Get(
        "AuthRegistrationManualSignInFailed",
        "Automatic sign-in could not be cancelled safely.");

    /// <summary>Gets the fallback shown when automatic removal fails.</summary>
    public static string AuthRegistrationUseSignInInstead => Get(
        "AuthRegistrationUseSignInInstead",
        "Use Sign In instead");

    /// <summary>Gets the registration automation name.</summary>
    public static string AuthRegistrationWaitingAutomation => Get(
        "AuthRegistrationWaitingAutomation",
        "Waiting for registration completion");

    /// <summary>Gets the sign-in accessibility description.</summary>
    public static string AuthSignInAccessibleDescription => Get(
        "AuthSignInAccessibleDescription",
        "Sign in to connect this Windows PC to your Instance Control account.");

    /// <summary>Gets the alternate authentication-mode link for sign-in.</summary>
    public static string AuthSignInAlternate => Get("AuthSignInAlternate", "Already have an account? Sign in");

    /// <summary>Gets the sign-in submission action.</summary>
    public static string AuthSignInButton => Get("AuthSignInButton", "Sign In");

    /// <summary>Gets the sign-in description.</summary>
    public static string AuthSignInDescription => Get(
        "AuthSignInDescription",
        "Connect this Windows PC to your Instance Control account.");

    /// <summary>Gets the sign-in failure message.</summary>
    public static string AuthSignInFailed => Get("AuthSignInFailed", "Sign in failed. Check the details and try again.");

    /// <summary>Gets the sign-in heading.</summary>
    public static string AuthSignInHeading => Get("AuthSignInHeading", "Sign in");

    /// <summary>Gets the bridge-error automation name.</summary>
    public static string BridgeErrorAutomation => Get("BridgeErrorAutomation", "Bridge error");

    /// <summary>Gets the fallback summary text for a reported bridge error.</summary>
    public static string BridgeNeedsAttention => Get("BridgeNeedsAttention", "Bridge needs attention");

    /// <summary>Gets the active pair-status label.</summary>
    public static string ConnectionActive => Get("ConnectionActive", "Active");

    /// <summary>Gets the authentication-required pair-status label.</summary>
    public static string ConnectionAuthenticationRequired => Get(
        "ConnectionAuthenticationRequired",
        "Authentication required");

    /// <summary>Gets the offline pair-status label.</summary>
    public static string ConnectionOffline => Get("ConnectionOffline", "Offline");

    /// <summary>Gets the scan-failed pair-status label.</summary>
    public static string ConnectionScanFailed => Get("ConnectionScanFailed", "Scan failed");

    /// <summary>Gets the syncing pair-status label.</summary>
    public static string ConnectionSyncing => Get("ConnectionSyncing", "Syncing");

    /// <summary>Gets the detected-instances automation name.</summary>
    public static string DetectedInstancesAutomation => Get(
        "DetectedInstancesAutomation",
        "Detected Guidewire instances");

    /// <summary>Gets the local-only safety explanation.</summary>
    public static string DetectedInstancesDescription => Get(
        "DetectedInstancesDescription",
        "Local state is inspected only. Instance Control never starts, stops, or modifies these projects.");

    /// <summary>Gets the detected-instances panel title.</summary>
    public static string DetectedInstancesTitle => Get("DetectedInstancesTitle", "Detected instances");

    /// <summary>Gets the paired-device panel description.</summary>
    public static string DeviceBridgeDescription => Get(
        "DeviceBridgeDescription",
        "Discover local Guidewire instances and prepare encrypted clones only after explicit approval.");

    /// <summary>Gets the accept-clone action.</summary>
    public static string CloneAcceptAction => Get("CloneAcceptAction", "Accept");

    /// <summary>Gets the accept-clone failure message.</summary>
    public static string CloneAcceptFailed => Get(
        "CloneAcceptFailed",
        "The clone request could not be accepted.");

    /// <summary>Gets the pairing-code approval explanation.</summary>
    public static string CloneApprovalDescription => Get(
        "CloneApprovalDescription",
        "Verify the pairing code shown on the target device before allowing access to this project.");

    /// <summary>Gets the cancel-clone action.</summary>
    public static string CloneCancelAction => Get("CloneCancelAction", "Cancel");

    /// <summary>Gets the cancel-clone failure message.</summary>
    public static string CloneCancelFailed => Get(
        "CloneCancelFailed",
        "The clone request could not be cancelled.");

    /// <summary>Gets the copy action.</summary>
    public static string CloneCopyPairingCodeAction => Get("CloneCopyPairingCodeAction", "Copy");

    /// <summary>Gets the copied-state action.</summary>
    public static string ClonePairingCodeCopiedAction => Get(
        "ClonePairingCodeCopiedAction",
        "Copied");

    /// <summary>Gets the copied-state automation name.</summary>
    public static string ClonePairingCodeCopiedAutomation => Get(
        "ClonePairingCodeCopiedAutomation",
        "Pairing code copied");

    /// <summary>Gets the copy-button automation name.</summary>
    public static string CloneCopyPairingCodeAutomation => Get(
        "CloneCopyPairingCodeAutomation",
        "Copy pairing code");

    /// <summary>Gets the copy-button tooltip.</summary>
    public static string CloneCopyPairingCodeToolTip => Get(
        "CloneCopyPairingCodeToolTip",
        "Copy pairing code to the clipboard.");

    /// <summary>Gets the database-transfer status format.</summary>
    public static string CloneDatabaseStatusFormat => Get(
        "CloneDatabaseStatusFormat",
        "Database transfer: {0}");

    /// <summary>Gets the no-automatic-transfer explanation.</summary>
    public static string CloneIncomingDescription => Get(
        "CloneIncomingDescription",
        "Nothing is transferred until you verify the peer, accept the request, and prepare the encrypted clone.");

    /// <summary>Gets the incoming-clone panel title.</summary>
    public static string CloneIncomingTitle => Get("CloneIncomingTitle", "Clone requests");

    /// <summary>Gets the generated pairing-code explanation.</summary>
    public static string ClonePairingCodeDescription => Get(
        "ClonePairingCodeDescription",
        "Read this code to the other device when it asks you to verify this Windows PC.");

    /// <summary>Gets the generated pairing-code label.</summary>
    public static string ClonePairingCodeLabel => Get("ClonePairingCodeLabel", "Pairing code");

    /// <summary>Gets the target-device pairing-code label.</summary>
    public static string ClonePeerPairingCodeLabel => Get(
        "ClonePeerPairingCodeLabel",
        "Target device pairing code");

    /// <summary>Gets the target-code placeholder.</summary>
    public static string ClonePeerPairingCodeWatermark => Get(
        "ClonePeerPairingCodeWatermark",
        "XXXX-XXXX-XXXX-XXXX");

    /// <summary>Gets the prepare-clone action.</summary>
    public static string ClonePrepareAction => Get("ClonePrepareAction", "Prepare Encrypted Clone");

    /// <summary>Gets the prepare-clone failure message.</summary>
    public static string ClonePrepareFailed => Get(
        "ClonePrepareFailed",
        "The encrypted clone could not be prepared.");

    /// <summary>Gets the generic Guidewire-project fallback name.</summary>
    public static string CloneProjectFallback => Get("CloneProjectFallback", "Guidewire project");

    /// <summary>Gets the ready-state explanation.</summary>
    public static string CloneReadyDescription => Get(
        "CloneReadyDescription",
        "Both devices approved this request. Preparing creates a local encrypted archive and uploads only ciphertext.");

    /// <summary>Gets the refresh action.</summary>
    public static string CloneRefreshAction => Get("CloneRefreshAction", "Refresh");

    /// <summary>Gets the refresh failure message.</summary>
    public static string CloneRefreshFailed => Get(
        "CloneRefreshFailed",
        "Clone requests could not be refreshed.");

    /// <summary>Gets the reject action.</summary>
    public static string CloneRejectAction => Get("CloneRejectAction", "Reject");

    /// <summary>Gets the reject failure message.</summary>
    public static string CloneRejectFailed => Get(
        "CloneRejectFailed",
        "The clone request could not be rejected.");

    /// <summary>Gets the request-card explanation.</summary>
    public static string CloneRequestDescription => Get(
        "CloneRequestDescription",
        "Encrypted device-to-device project clone.");

    /// <summary>Gets the local-action pending label.</summary>
    public static string CloneStatusApprovalRequired => Get(
        "CloneStatusApprovalRequired",
        "Your approval required");

    /// <summary>Gets the cancelled state label.</summary>
    public static string CloneStatusCancelled => Get("CloneStatusCancelled", "Cancelled");

    /// <summary>Gets the completed state label.</summary>
    public static string CloneStatusCompleted => Get("CloneStatusCompleted", "Completed");

    /// <summary>Gets the expired state label.</summary>
    public static string CloneStatusExpired => Get("CloneStatusExpired", "Expired");

    /// <summary>Gets the failed state label.</summary>
    public static string CloneStatusFailed => Get("CloneStatusFailed", "Failed");

    /// <summary>Gets the ready state label.</summary>
    public static string CloneStatusReady => Get("CloneStatusReady", "Ready to prepare");

    /// <summary>Gets the rejected state label.</summary>
    public static string CloneStatusRejected => Get("CloneStatusRejected", "Rejected");

    /// <summary>Gets the peer-approval-pending label.</summary>
    public static string CloneStatusTargetApproval => Get(
        "CloneStatusTargetApproval",
        "Waiting for target approval");

    /// <summary>Gets the transfer-completed label.</summary>
    public static string CloneStatusTransferCompleted => Get(
        "CloneStatusTransferCompleted",
        "Transfer completed");

    /// <summary>Gets the transfer-in-progress label.</summary>
    public static string CloneStatusTransferStarted => Get(
        "CloneStatusTransferStarted",
        "Encrypted transfer in progress");

    /// <summary>Gets the unavailable status label.</summary>
    public static string CloneUnavailable => Get("CloneUnavailable", "Unavailable");

    /// <summary>Gets the active-transfer label.</summary>
    public static string CloneWorking => Get("CloneWorking", "Working on encrypted clone");

    /// <summary>Gets the generic device-avatar initial.</summary>
    public static string DeviceInitials => Get("DeviceInitials", "PC");

    /// <summary>Gets the devices panel title.</summary>
    public static string DevicesTitle => Get("DevicesTitle", "Devices");

    /// <summary>Gets the fallback discovery-failure message.</summary>
    public static string DiscoveryFailedFallback => Get(
        "DiscoveryFailedFallback",
        "Discovery could not be completed.");

    /// <summary>Gets the failure message shown when retained results remain.</summary>
    public static string DiscoveryFailedWithStaleResult => Get(
        "DiscoveryFailedWithStaleResult",
        "The scan was incomplete. Showing confirmed local matches and retained results.");

    /// <summary>Gets the failure message shown when no retained result exists.</summary>
    public static string DiscoveryFailedWithoutResult => Get(
        "DiscoveryFailedWithoutResult",
        "The scan failed before a valid result was available.");

    /// <summary>Gets the busy automation name for discovery.</summary>
    public static string DiscoveryInProgressAutomation => Get(
        "DiscoveryInProgressAutomation",
        "Guidewire instance discovery in progress");

    /// <summary>Gets the scanning status message.</summary>
    public static string DiscoveryScanning => Get(
        "DiscoveryScanning",
        "Scanning local fixed drives…");

    /// <summary>Gets the stale-state status message.</summary>
    public static string DiscoveryStaleRecovery => Get(
        "DiscoveryStaleRecovery",
        "Showing confirmed local matches; the bounded system scan did not establish complete coverage.");

    /// <summary>Gets the message shown when rescan execution cannot start.</summary>
    public static string DiscoveryStartFailed => Get(
        "DiscoveryStartFailed",
        "Discovery could not be started.");

    /// <summary>Gets the fractional file-size format.</summary>
    public static string FileSizeFractionalFormat => Get("FileSizeFractionalFormat", "{0:0.#} {1}");

    /// <summary>Gets the localized byte-unit label.</summary>
    public static string FileSizeUnitByte => Get("FileSizeUnitByte", "B");

    /// <summary>Gets the localized gibibyte-unit label.</summary>
    public static string FileSizeUnitGibibyte => Get("FileSizeUnitGibibyte", "GiB");

    /// <summary>Gets the localized kibibyte-unit label.</summary>
    public static string FileSizeUnitKibibyte => Get("FileSizeUnitKibibyte", "KiB");

    /// <summary>Gets the localized mebibyte-unit label.</summary>
    public static string FileSizeUnitMebibyte => Get("FileSizeUnitMebibyte", "MiB");

    /// <summary>Gets the localized tebibyte-unit label.</summary>
    public static string FileSizeUnitTebibyte => Get("FileSizeUnitTebibyte", "TiB");

    /// <summary>Gets the whole-number file-size format.</summary>
    public static string FileSizeWholeFormat => Get("FileSizeWholeFormat", "{0:0} {1}");

    /// <summary>Gets the Guidewire product label.</summary>
    public static string GuidewireName => Get("GuidewireName", "Guidewire");

    /// <summary>Gets the plural instance-count format.</summary>
    public static string InstanceCountPluralFormat => Get("InstanceCountPluralFormat", "{0} instances");

    /// <summary>Gets the singular instance-count format.</summary>
    public static string InstanceCountSingularFormat => Get("InstanceCountSingularFormat", "{0} instance");

    /// <summary>Gets the application role label.</summary>
    public static string KindApplication => Get("KindApplication", "Application");

    /// <summary>Gets the server role label.</summary>
    public static string KindServer => Get("KindServer", "Server");

    /// <summary>Gets the last-sync timestamp format.</summary>
    public static string LastSyncedAtFormat => Get("LastSyncedAtFormat", "Last synced {0:g}");

    /// <summary>Gets the recent-sync label.</summary>
    public static string LastSyncedJustNow => Get("LastSyncedJustNow", "Last synced just now");

    /// <summary>Gets the singular minute age format.</summary>
    public static string LastSyncedMinuteAgoFormat => Get("LastSyncedMinuteAgoFormat", "Last synced {0} minute ago");

    /// <summary>Gets the plural minute age format.</summary>
    public static string LastSyncedMinutesAgoFormat => Get(
        "LastSyncedMinutesAgoFormat",
        "Last synced {0} minutes ago");

    /// <summary>Gets the second-granularity age format.</summary>
    public static string LastSyncedSecondsAgoFormat => Get(
        "LastSyncedSecondsAgoFormat",
        "Last synced {0} seconds ago");

    /// <summary>Gets the format for path-handoff status text.</summary>
    public static string LocalOnlyPathFormat => Get("LocalOnlyPathFormat", "Local only: {0}");

    /// <summary>Gets the unavailable-path message.</summary>
    public static string LocalPathUnavailable => Get(
        "LocalPathUnavailable",
        "The local path is unavailable.");

    /// <summary>Gets the network-status automation name.</summary>
    public static string NetworkStatusAutomation => Get("NetworkStatusAutomation", "Network status");

    /// <summary>Gets the offline recovery explanation.</summary>
    public static string NetworkUnavailableDescription => Get(
        "NetworkUnavailableDescription",
        "Instance Control will reconnect automatically. Local discovery continues while the network is unavailable.");

    /// <summary>Gets the empty discovery explanation.</summary>
    public static string NoInstancesDescription => Get(
        "NoInstancesDescription",
        "Instance Control scans all local fixed drives automatically. Run Rescan to search again.");

    /// <summary>Gets the empty discovery title.</summary>
    public static string NoInstancesTitle => Get(
        "NoInstancesTitle",
        "No Guidewire instances found");

    /// <summary>Gets the fallback when the last synchronization time is null.</summary>
    public static string NotSyncedYet => Get("NotSyncedYet", "Not synced yet");

    /// <summary>Gets the open-folder button text.</summary>
    public static string OpenFolderAction => Get("OpenFolderAction", "Open folder");

    /// <summary>Gets the format for the open-folder automation name.</summary>
    public static string OpenFolderAutomationFormat => Get("OpenFolderAutomationFormat", "Open {0} folder");

    /// <summary>Gets the open-folder failure message.</summary>
    public static string OpenFolderFailed => Get(
        "OpenFolderFailed",
        "The instance folder could not be opened in File Explorer.");

    /// <summary>Gets the open-folder tooltip.</summary>
    public static string OpenFolderToolTip => Get(
        "OpenFolderToolTip",
        "Open this local instance in File Explorer.");

    /// <summary>Gets the accessible form of a listener-port value.</summary>
    public static string PortAccessibleFormat => Get("PortAccessibleFormat", "port {0}");

    /// <summary>Gets the formatted port label.</summary>
    public static string PortMetadataFormat => Get("PortMetadataFormat", "Port {0}");

    /// <summary>Gets the first-sync fallback message.</summary>
    public static string PreparingFirstSync => Get("PreparingFirstSync", "Preparing first sync");

    /// <summary>Gets the manual-discovery action.</summary>
    public static string RescanAction => Get("RescanAction", "Rescan");

    /// <summary>Gets the manual-discovery automation name.</summary>
    public static string RescanAutomation => Get(
        "RescanAutomation",
        "Rescan local Guidewire instances");

    /// <summary>Gets the format for the running-instance count.</summary>
    public static string RunningCountFormat => Get("RunningCountFormat", "{0} running");

    /// <summary>Gets the tray label for a manual rescan in progress.</summary>
    public static string TrayRescanScanningAction => Get(
        "TrayRescanScanningAction",
        "Rescan (scanning…)");

    /// <summary>Gets the tray shortcut that opens and activates the main window.</summary>
    public static string TrayOpenAction => Get("TrayOpenAction", "Open Instance Control");

    /// <summary>Gets the tray shortcut that explicitly terminates Instance Control.</summary>
    public static string TrayQuitAction => Get("TrayQuitAction", "Quit");

    /// <summary>Gets the tray icon's tooltip.</summary>
    public static string TrayToolTip => Get(
        "TrayToolTip",
        "Instance Control — Windows device bridge");

    /// <summary>Gets the sign-out action.</summary>
    public static string SignOutAction => Get("SignOutAction", "Log Out");

    /// <summary>Gets the sign-out automation name.</summary>
    public static string SignOutAutomation => Get("SignOutAutomation", "Log out");

    /// <summary>Gets the sign-out failure message.</summary>
    public static string SignOutFailed => Get("SignOutFailed", "Log out could not be completed.");

    /// <summary>Gets the format for a status label marked as stale.</summary>
    public static string StaleStatusFormat => Get("StaleStatusFormat", "{0} · stale scan");

    /// <summary>Gets the message shown when startup cannot safely initialize.</summary>
    public static string StartupFailure => Get(
        "StartupFailure",
        "Instance Control could not start the Windows bridge. Quit and try again.");

    /// <summary>Gets the formatted ready-state label.</summary>
    public static string StatusReady => Get("StatusReady", "Ready");

    /// <summary>Gets the formatted instance-state running label.</summary>
    public static string StatusRunning => Get("StatusRunning", "Running");

    /// <summary>Gets the formatted instance-state starting label.</summary>
    public static string StatusStarting => Get("StatusStarting", "Starting");

    /// <summary>Gets the formatted instance-state stopped label.</summary>
    public static string StatusStopped => Get("StatusStopped", "Stopped");

    /// <summary>Gets the format for the stopped-instance count.</summary>
    public static string StoppedCountFormat => Get("StoppedCountFormat", "{0} stopped");

    /// <summary>Gets the name of the local device.</summary>
    public static string ThisPc => Get("ThisPc", "This PC");

    /// <summary>Gets the fallback name shown when an instance has no local name.</summary>
    public static string UnnamedInstance => Get("UnnamedInstance", "Unnamed instance");

    /// <summary>Gets the general-purpose unknown label.</summary>
    public static string UnknownLabel => Get("UnknownLabel", "Unknown");

    /// <summary>Gets the relay-retry state.</summary>
    public static string WaitingForNetwork => Get("WaitingForNetwork", "Waiting for network");

    /// <summary>Gets the operating-system label.</summary>
    public static string WindowsName => Get("WindowsName", "Windows");

    /// <summary>Gets the title-bar subtitle.</summary>
    public static string WindowSubtitle => Get("WindowSubtitle", "Device bridge");

    /// <summary>
    /// The version is inserted as-is, so its ToString result under the current culture is what
    /// appears in the label.
    /// </summary>
    public static string ApplicationVersion(object version)
    {
        return Format("ApplicationVersionFormat", "Instance Control {0}", version);
    }

    /// <summary>
    /// The status object is inserted through its own ToString under the current culture.
    /// </summary>
    public static string CloneDatabaseStatus(object status)
    {
        return Format("CloneDatabaseStatusFormat", "Database transfer: {0}", status);
    }

    /// <summary>
    /// isWhole chooses between two templates. The whole template rounds to no decimals, so 2.6
    /// becomes "3 MiB". The fractional template keeps at most one decimal and drops a trailing
    /// zero, so 1.5 gives "1.5 MiB" and 2.0 gives "2 MiB". The caller decides which applies and
    /// passes the unit label already localized.
    /// </summary>
    public static string FileSize(double value, string unit, bool isWhole)
    {
        return isWhole
            ? Format("FileSizeWholeFormat", "{0:0} {1}", value, unit)
            : Format("FileSizeFractionalFormat", "{0:0.#} {1}", value, unit);
    }

    /// <summary>
    /// Index 0 is bytes, and each step up is the next binary unit through 4 for TiB. Any other
    /// value, including negatives or indexes above 4, falls back to the byte label rather than
    /// throwing.
    /// </summary>
    public static string FileSizeUnit(int unit)
    {
        return unit switch
        {
            0 => FileSizeUnitByte,
            1 => FileSizeUnitKibibyte,
            2 => FileSizeUnitMebibyte,
            3 => FileSizeUnitGibibyte,
            4 => FileSizeUnitTebibyte,
            _ => FileSizeUnitByte
        };
    }

    /// <summary>
    /// Only exactly 1 takes the singular form. Zero and negative counts use the plural template, so
    /// 0 gives "0 instances".
    /// </summary>
    public static string InstanceCount(int count)
    {
        return count == 1
            ? Format("InstanceCountSingularFormat", "{0} instance", count)
            : Format("InstanceCountPluralFormat", "{0} instances", count);
    }

    /// <summary>
    /// The "g" specifier renders the culture's short date plus short time pattern from
    /// CultureInfo.CurrentCulture. The value is not converted here, so callers must pass a time
    /// already in the zone they want shown.
    /// </summary>
    public static string LastSyncedAt(DateTimeOffset localTime)
    {
        return Format("LastSyncedAtFormat", "Last synced {0:g}", localTime);
    }

    /// <summary>
    /// Only exactly 1 minute uses the singular wording. Every other value, including 0, uses the
    /// plural template.
    /// </summary>
    public static string LastSyncedMinutesAgo(int minutes)
    {
        return minutes == 1
            ? Format("LastSyncedMinuteAgoFormat", "Last synced {0} minute ago", minutes)
            : Format("LastSyncedMinutesAgoFormat", "Last synced {0} minutes ago", minutes);
    }

    /// <summary>
    /// This has no singular variant, so a value of 1 reads "1 seconds ago". Callers wanting
    /// different wording for small ages must branch before calling.
    /// </summary>
    public static string LastSyncedSecondsAgo(int seconds)
    {
        return Format("LastSyncedSecondsAgoFormat", "Last synced {0} seconds ago", seconds);
    }

    /// <summary>
    /// The path is inserted verbatim. Braces inside it are not treated as placeholders, because it
    /// is an argument, not part of the template.
    /// </summary>
    public static string LocalOnlyPath(string path)
    {
        return Format("LocalOnlyPathFormat", "Local only: {0}", path);
    }

    public static string OpenFolderAutomation(string displayName)
    {
        return Format("OpenFolderAutomationFormat", "Open {0} folder", displayName);
    }

    public static string PortAccessible(int port)
    {
        return Format("PortAccessibleFormat", "port {0}", port);
    }

    public static string PortMetadata(int port)
    {
        return Format("PortMetadataFormat", "Port {0}", port);
    }

    public static string RunningCount(int count)
    {
        return Format("RunningCountFormat", "{0} running", count);
    }

    /// <summary>
    /// The status label is expected to be localized already; this only appends the stale marker
    /// around it.
    /// </summary>
    public static string StaleStatus(string status)
    {
        return Format("StaleStatusFormat", "{0} · stale scan", status);
    }

    public static string StoppedCount(int count)
    {
        return Format("StoppedCountFormat", "{0} stopped", count);
    }

    /// <summary>
    /// Retrieves a localized string and deterministically falls back to the provided English text.
    /// </summary>
    /// <param name="key">The resource key.</param>
    /// <param name="englishFallback">The English value used when the resource is absent or empty.</param>
    /// <returns>The localized value, or <paramref name="englishFallback"/> for any missing or empty resource.</returns>
    public static string Get(string key, string englishFallback)
    {
        // An empty key is rejected outright instead of falling back, so a programming error
        // surfaces rather than hiding behind English text.
        ArgumentException.ThrowIfNullOrEmpty(key);
        // A null fallback would let Get return null and break the non-null contract every property
        // relies on.
        ArgumentNullException.ThrowIfNull(englishFallback);

        // Only the two missing-resource exceptions are caught. Any other failure from the resource
        // manager propagates to the caller.
        try
        {
            // A null Culture makes GetString use the current UI culture.
            string? localized = ResourceManager.GetString(key, Culture);
            // Whitespace-only translations are treated the same as missing ones, so a blank entry
            // in a satellite file cannot produce invisible interface text.
            return string.IsNullOrWhiteSpace(localized)
                ? englishFallback
                : localized;
        }
        catch (MissingManifestResourceException)
        {
            // This is reached when no neutral resources exist for the base name, for example when
            // the resource file is not embedded.
            return englishFallback;
        }
        catch (MissingSatelliteAssemblyException)
        {
            // This is reached when the resource manager expects a satellite assembly for the
            // neutral culture and cannot find it.
            return englishFallback;
        }
    }

    /// <summary>
    /// Formats a localized template and falls back to the English template for resource or format failures.
    /// </summary>
    /// <param name="key">The resource key.</param>
    /// <param name="englishFallbackFormat">The English template used when formatting fails.</param>
    /// <param name="arguments">The values inserted into the positional format.</param>
    /// <returns>The formatted text, or <paramref name="englishFallbackFormat"/> when no template can be formatted.</returns>
    public static string Format(string key, string englishFallbackFormat, params object?[] arguments)
    {
        // The key is not checked here because Get validates it on the next step.
        ArgumentNullException.ThrowIfNull(englishFallbackFormat);
        // An explicit null array is replaced with an empty one, so templates without placeholders
        // still format normally.
        arguments ??= [];

        // This may already be the English template if the localized entry is missing or blank.
        string template = Get(key, englishFallbackFormat);
        try
        {
            // Formatting uses CultureInfo.CurrentCulture, not the Culture property. Numbers and
            // dates therefore follow the thread culture even when text lookup is pinned to another
            // culture.
            return string.Format(CultureInfo.CurrentCulture, template, arguments);
        }
        catch (FormatException)
        {
            // A translated template with a bad placeholder, such as "{1}" when only one argument
            // is passed, lands here. The English template is retried so the user still sees a
            // filled-in message.
            try
            {
                return string.Format(CultureInfo.CurrentCulture, englishFallbackFormat, arguments);
            }
            catch (FormatException)
            {
                // If even the English template cannot be formatted, the raw template is returned
                // with its placeholders unfilled, so this method never throws FormatException.
                return englishFallbackFormat;
            }
        }
    }
}
