/*
 * Hosts the main window, which shows sign-in, legal review or one of two signed-in pages according
 * to the bridge controller's state, and adds a tray icon on Windows when it can. Controller state
 * changes are moved onto the UI thread and passed to ApplyState. ApplyState updates the view
 * model, picks the root content, and refreshes the navigation buttons and the tray menu. An
 * ordinary close hides the window to the tray when product access is granted and a tray icon is
 * available; otherwise it asks the app to quit. TearDown runs once, from CloseForQuit or Closed,
 * and undoes every subscription the window made.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;
using InstanceControl.Windows.App.Resources;
using InstanceControl.Windows.App.Services;
using InstanceControl.Windows.App.ViewModels;
using InstanceControl.Windows.App.Views;
using InstanceControl.Windows.Core;

namespace InstanceControl.Windows.App;

public partial class MainWindow : Window
{
    private readonly IBridgeController _controller;
    private readonly Func<Task> _requestQuitAsync;
    private readonly MainWindowViewModel _viewModel;
    private readonly AuthenticationView _authenticationView;
    private readonly LegalReviewView _legalReviewView;
    private readonly DevicesView _devicesView;
    private readonly AccountSecurityView _accountSecurityView;
    /// <summary>
    /// Fires every 5 seconds to refresh relative-time text. It is started in the constructor and
    /// stopped only in TearDown.
    /// </summary>
    private readonly DispatcherTimer _relativeTimeTimer;
    /// <summary>
    /// Kept after OnOpened so TearDown can unsubscribe from the same settings instance.
    /// </summary>
    private IPlatformSettings? _platformSettings;
    private TrayIconService? _trayIcon;
    /// <summary>
    /// Set on the first attempt even when no usable handle is found, so the tray is never retried.
    /// </summary>
    private bool _trayInitializationAttempted;
    /// <summary>
    /// Set only by CloseForQuit, so OnClosing lets that close go through instead of cancelling it.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Checked by handlers that can still run after teardown, such as posted state updates and the
    /// continuations of awaited sign-outs.
    /// </summary>
    private bool _isTornDown;
    /// <summary>
    /// Resets to Devices whenever the user is signed out, so the next sign-in starts on the devices
    /// page.
    /// </summary>
    private AuthenticatedPage _selectedAuthenticatedPage;

    private enum AuthenticatedPage
    {
        Devices,
        AccountSecurity,
    }

    public MainWindow(IBridgeController controller, Func<Task> requestQuitAsync)
    {
        _controller = controller;
        _requestQuitAsync = requestQuitAsync;
        InitializeComponent();

        _viewModel = new MainWindowViewModel(controller);
        _authenticationView = new AuthenticationView(_viewModel.Authentication);
        _legalReviewView = new LegalReviewView(_viewModel.LegalReview);
        _devicesView = new DevicesView(_viewModel.Devices);
        // Both signed-in pages bind to the same Devices view model.
        _accountSecurityView = new AccountSecurityView(_viewModel.Devices);
        _controller.StateChanged += OnControllerStateChanged;
        Opened += OnOpened;
        Closing += OnClosing;
        Closed += OnClosed;

        _relativeTimeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _relativeTimeTimer.Tick += OnRelativeTimeTick;
        _relativeTimeTimer.Start();
        // Applies the current state once, so the window has the right content before any
        // StateChanged event arrives.
        ApplyState(_controller.State);
    }

    public void ShowInitializationFailure()
    {
        _viewModel.Authentication.ShowStartupFailure(AppStrings.StartupFailure);
        ShowAndActivate();
    }

    /// <summary>
    /// TearDown removes the OnClosing handler before Close runs, so this close is neither cancelled
    /// nor turned into a hide. A second call returns early.
    /// </summary>
    public void CloseForQuit()
    {
        if (_isTornDown)
        {
            return;
        }

        _allowClose = true;
        TearDown();
        Close();
    }

    /// <summary>
    /// Attaches the tray icon, then follows the platform's color settings and applies their current
    /// values at once.
    /// </summary>
    private void OnOpened(object? sender, EventArgs e)
    {
        AttachTrayIconIfSupported();
        _platformSettings = Avalonia.Application.Current?.PlatformSettings;
        if (_platformSettings is not null)
        {
            _platformSettings.ColorValuesChanged += OnPlatformColorValuesChanged;
            ApplyPlatformColorValues(_platformSettings.GetColorValues());
        }
    }

    /// <summary>
    /// Creates the tray only on Windows and only for a non-zero handle whose descriptor is "HWND".
    /// Without a tray, OnClosing quits instead of hiding.
    /// </summary>
    private void AttachTrayIconIfSupported()
    {
        if (_trayInitializationAttempted || !OperatingSystem.IsWindows())
        {
            return;
        }
        _trayInitializationAttempted = true;

        var platformHandle = TryGetPlatformHandle();
        if (platformHandle is null
            || platformHandle.Handle == IntPtr.Zero
            || !string.Equals(platformHandle.HandleDescriptor, "HWND", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var trayIcon = new TrayIconService(platformHandle.Handle);
        trayIcon.OpenRequested += OnTrayOpenRequested;
        trayIcon.RescanRequested += OnTrayRescanRequested;
        trayIcon.SignOutRequested += OnTraySignOutRequested;
        trayIcon.QuitRequested += OnTrayQuitRequested;
        _trayIcon = trayIcon;
        // Syncs the tray menu right away, because ApplyState has already run from the constructor.
        UpdateTrayState();
    }

    /// <summary>
    /// The event may be raised off the UI thread, so the update is posted to the dispatcher unless
    /// the call is already on it.
    /// </summary>
    private void OnPlatformColorValuesChanged(object? sender, PlatformColorValues values)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            ApplyPlatformColorValues(values);
        }
        else
        {
            Dispatcher.UIThread.Post(() => ApplyPlatformColorValues(values));
        }
    }

    private void ApplyPlatformColorValues(PlatformColorValues values)
    {
        // In high contrast, transparency is turned off and the background is solid black in dark
        // theme or solid white otherwise; the class is added only once.
        if (values.ContrastPreference == ColorContrastPreference.High)
        {
            if (!Classes.Contains("high-contrast"))
            {
                Classes.Add("high-contrast");
            }

            TransparencyLevelHint = [WindowTransparencyLevel.None];
            var highContrastBackground = values.ThemeVariant == PlatformThemeVariant.Dark
                ? Avalonia.Media.Brushes.Black
                : Avalonia.Media.Brushes.White;
            Background = highContrastBackground;
            TransparencyBackgroundFallback = highContrastBackground;
            return;
        }

        Classes.Remove("high-contrast");
        // Tried in order of preference: Mica, then acrylic blur, then blur, then none.
        TransparencyLevelHint =
        [
            WindowTransparencyLevel.Mica,
            WindowTransparencyLevel.AcrylicBlur,
            WindowTransparencyLevel.Blur,
            WindowTransparencyLevel.None,
        ];
        var dark = values.ThemeVariant == PlatformThemeVariant.Dark;
        // The leading DC is the alpha byte (220 of 255) for a translucent tint. The fallback uses
        // the same color with FF alpha, so it is opaque when no transparency is available.
        Background = new Avalonia.Media.SolidColorBrush(
            Avalonia.Media.Color.Parse(dark ? "#DC202020" : "#DCF3F3F3"));
        TransparencyBackgroundFallback = new Avalonia.Media.SolidColorBrush(
            Avalonia.Media.Color.Parse(dark ? "#FF202020" : "#FFF3F3F3"));
    }

    /// <summary>
    /// Events that arrive after teardown are dropped. Other threads are marshalled to the UI
    /// thread.
    /// </summary>
    private void OnControllerStateChanged(object? sender, BridgeAppState state)
    {
        if (_isTornDown)
        {
            return;
        }

        if (Dispatcher.UIThread.CheckAccess())
        {
            ApplyState(state);
        }
        else
        {
            Dispatcher.UIThread.Post(() => ApplyState(state));
        }
    }

    /// <summary>
    /// Checks _isTornDown again because a posted call can run after teardown. The root shows the
    /// authentication view when signed out, the legal review when signed in without product access,
    /// and otherwise the selected page.
    /// </summary>
    private void ApplyState(BridgeAppState state)
    {
        if (_isTornDown)
        {
            return;
        }

        // Read before the view model is updated, so a change from signed in to signed out can be
        // detected and the window brought back, even if it was hidden in the tray.
        var wasAuthenticated = _viewModel.IsAuthenticated;
        _viewModel.ApplyState(state);
        if (!state.IsAuthenticated)
        {
            _selectedAuthenticatedPage = AuthenticatedPage.Devices;
        }
        AuthenticatedNavigation.IsVisible = state.ProductAccessGranted;
        LogOutButton.IsEnabled = _viewModel.Devices.CanSignOut;
        RootContent.Content = !state.IsAuthenticated
            ? _authenticationView
            : state.ProductAccessGranted ? SelectedAuthenticatedContent : _legalReviewView;
        UpdateAuthenticatedNavigation();
        UpdateTrayState();
        if (wasAuthenticated && !state.IsAuthenticated)
        {
            ShowAndActivate();
        }
    }

    private void UpdateTrayState()
    {
        _trayIcon?.UpdateState(
            _viewModel.HasProductAccess,
            _viewModel.Devices.IsScanning,
            _viewModel.Devices.CanRescan);
    }

    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_allowClose)
        {
            return;
        }

        // Shutdown closes are not cancelled. The quit request runs in the background without being
        // awaited.
        if (e.CloseReason is WindowCloseReason.ApplicationShutdown or WindowCloseReason.OSShutdown)
        {
            _ = _requestQuitAsync();
            return;
        }

        // Every other user close is cancelled; it either hides to the tray or starts the app's
        // quit path.
        e.Cancel = true;
        if (_viewModel.HasProductAccess && _trayIcon?.IsAvailable == true)
        {
            Hide();
            return;
        }

        _ = _requestQuitAsync();
    }

    private void OnTrayOpenRequested(object? sender, EventArgs e)
    {
        ShowAndActivate();
    }

    private void OnDevicesNavigationClick(object? sender, RoutedEventArgs e)
    {
        SelectAuthenticatedPage(AuthenticatedPage.Devices);
    }

    private void OnAccountSecurityNavigationClick(object? sender, RoutedEventArgs e)
    {
        SelectAuthenticatedPage(AuthenticatedPage.AccountSecurity);
    }

    private async void OnLogOutClick(object? sender, RoutedEventArgs e)
    {
        // Disabled while sign-out runs so the button cannot be pressed again. Afterwards
        // CanSignOut decides, unless the window was torn down during the await.
        LogOutButton.IsEnabled = false;
        await _viewModel.Devices.SignOutAsync();
        if (!_isTornDown)
        {
            LogOutButton.IsEnabled = _viewModel.Devices.CanSignOut;
        }
    }

    /// <summary>
    /// Any value other than AccountSecurity falls back to the devices view.
    /// </summary>
    private Control SelectedAuthenticatedContent => _selectedAuthenticatedPage switch
    {
        AuthenticatedPage.AccountSecurity => _accountSecurityView,
        _ => _devicesView,
    };

    /// <summary>
    /// Ignored without product access, so clicks on the navigation buttons cannot reveal signed-in
    /// pages during legal review.
    /// </summary>
    private void SelectAuthenticatedPage(AuthenticatedPage page)
    {
        if (!_viewModel.HasProductAccess)
        {
            return;
        }

        _selectedAuthenticatedPage = page;
        var content = SelectedAuthenticatedContent;
        // Leaves the content untouched if the chosen page is already shown.
        if (!ReferenceEquals(RootContent.Content, content))
        {
            RootContent.Content = content;
        }
        UpdateAuthenticatedNavigation();
    }

    private void UpdateAuthenticatedNavigation()
    {
        DevicesNavigationButton.IsChecked = _selectedAuthenticatedPage == AuthenticatedPage.Devices;
        AccountSecurityNavigationButton.IsChecked = _selectedAuthenticatedPage == AuthenticatedPage.AccountSecurity;
    }

    private async void OnTrayRescanRequested(object? sender, EventArgs e)
    {
        await _viewModel.Devices.RescanAsync();
        // Refreshes the tray after the scan finishes so the menu reflects the new IsScanning and
        // CanRescan values.
        UpdateTrayState();
    }

    private async void OnTraySignOutRequested(object? sender, EventArgs e)
    {
        await _viewModel.Devices.SignOutAsync();
        // Brings the window forward after sign-out, since it may have been hidden in the tray.
        ShowAndActivate();
    }

    private void OnTrayQuitRequested(object? sender, EventArgs e)
    {
        _ = _requestQuitAsync();
    }

    /// <summary>
    /// Shows the window if hidden, restores it if minimized, then activates it.
    /// </summary>
    private void ShowAndActivate()
    {
        if (!IsVisible)
        {
            Show();
        }
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
    }

    private void OnRelativeTimeTick(object? sender, EventArgs e)
    {
        _viewModel.Devices.RefreshRelativeTime();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        TearDown();
    }

    /// <summary>
    /// The flag makes this run once. It stops the timer, removes every handler the window added,
    /// and disposes the tray icon.
    /// </summary>
    private void TearDown()
    {
        if (_isTornDown)
        {
            return;
        }

        _isTornDown = true;
        _relativeTimeTimer.Stop();
        _relativeTimeTimer.Tick -= OnRelativeTimeTick;
        _controller.StateChanged -= OnControllerStateChanged;
        Opened -= OnOpened;
        Closing -= OnClosing;
        Closed -= OnClosed;
        if (_platformSettings is not null)
        {
            _platformSettings.ColorValuesChanged -= OnPlatformColorValuesChanged;
            _platformSettings = null;
        }
        if (_trayIcon is not null)
        {
            _trayIcon.OpenRequested -= OnTrayOpenRequested;
            _trayIcon.RescanRequested -= OnTrayRescanRequested;
            _trayIcon.SignOutRequested -= OnTraySignOutRequested;
            _trayIcon.QuitRequested -= OnTrayQuitRequested;
            _trayIcon.Dispose();
            _trayIcon = null;
        }
    }
}
