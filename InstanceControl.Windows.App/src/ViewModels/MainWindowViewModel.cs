/*
 * Root view model that builds the authentication, legal review and devices view models on a single
 * controller and passes each BridgeAppState to all three. It then updates its own flags, which
 * choose the one visible screen: sign-in, access gate or devices.
 */
using InstanceControl.Windows.Core;

namespace InstanceControl.Windows.App.ViewModels;

public sealed class MainWindowViewModel : ObservableObject
{
    private bool _isAuthenticated;
    private bool _hasProductAccess;
    /// <summary>
    /// Starts as true so the window shows the checking state until the first ApplyState arrives.
    /// </summary>
    private bool _isCheckingAuthentication = true;

    public MainWindowViewModel(IBridgeController controller)
    {
        Authentication = new AuthenticationViewModel(controller);
        LegalReview = new LegalReviewViewModel(controller);
        Devices = new DevicesViewModel(controller, null);
    }

    public AuthenticationViewModel Authentication { get; }
    public DevicesViewModel Devices { get; }
    public LegalReviewViewModel LegalReview { get; }
    public bool IsAuthenticated
    {
        get => _isAuthenticated;
        private set
        {
            if (SetProperty(ref _isAuthenticated, value))
            {
                // The visibility flags depend on both IsAuthenticated and HasProductAccess, so
                // each setter raises the flags that depend on it.
                OnPropertiesChanged(nameof(ShowAuthentication), nameof(ShowAccessGate), nameof(ShowDevices));
            }
        }
    }

    public bool IsCheckingAuthentication
    {
        get => _isCheckingAuthentication;
        private set => SetProperty(ref _isCheckingAuthentication, value);
    }

    /// <summary>
    /// Taken together, these three flags make exactly one screen true for any combination of the
    /// two inputs.
    /// </summary>
    public bool ShowAuthentication => !IsAuthenticated;
    public bool ShowAccessGate => IsAuthenticated && !HasProductAccess;
    public bool ShowDevices => IsAuthenticated && HasProductAccess;

    public bool HasProductAccess
    {
        get => _hasProductAccess;
        private set
        {
            if (SetProperty(ref _hasProductAccess, value))
            {
                OnPropertiesChanged(nameof(ShowAccessGate), nameof(ShowDevices));
            }
        }
    }

    public void ApplyState(BridgeAppState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // This must run before IsAuthenticated is updated below, because it detects the change
        // from signed in to signed out.
        if (IsAuthenticated && !state.IsAuthenticated)
        {
            Authentication.ResetToSignInAfterSignOut();
        }

        // The children receive the state before the visibility flags change, so any screen
        // revealed below already holds the new data.
        Authentication.ApplyState(state);
        LegalReview.ApplyState(state);
        Devices.ApplyState(state);
        IsCheckingAuthentication = state.IsCheckingAuthentication;
        IsAuthenticated = state.IsAuthenticated;
        HasProductAccess = state.ProductAccessGranted;
    }
}
