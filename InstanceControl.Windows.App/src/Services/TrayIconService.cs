using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using InstanceControl.Windows.App.Resources;

namespace InstanceControl.Windows.App.Services;

/// <summary>
/// The notification-area icon on Windows: Open, Rescan, Log Out and Quit. MainWindow creates it
/// only on Windows, once its window handle exists.
/// </summary>
public sealed class TrayIconService : IDisposable
{
    private readonly TrayIcon _trayIcon;
    private readonly NativeMenuItem _rescan = new(AppStrings.RescanAction);
    private readonly NativeMenuItem _signOut = new(AppStrings.SignOutAction);

    public TrayIconService(IntPtr windowHandle)
    {
        WindowHandle = windowHandle;
        var open = new NativeMenuItem(AppStrings.TrayOpenAction);
        var quit = new NativeMenuItem(AppStrings.TrayQuitAction);
        open.Click += (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty);
        _rescan.Click += (_, _) => RescanRequested?.Invoke(this, EventArgs.Empty);
        _signOut.Click += (_, _) => SignOutRequested?.Invoke(this, EventArgs.Empty);
        quit.Click += (_, _) => QuitRequested?.Invoke(this, EventArgs.Empty);
        _trayIcon = new TrayIcon
        {
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://InstanceControl.Windows.App/Assets/InstanceControl.ico"))),
            ToolTipText = AppStrings.TrayToolTip,
            Menu = new NativeMenu { open, _rescan, _signOut, new NativeMenuItemSeparator(), quit },
        };
        _trayIcon.Clicked += (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty);
        // The platform gives the icon a menu exporter only when it really has a tray implementation.
        IsAvailable = _trayIcon.NativeMenuExporter is not null;
        _trayIcon.IsVisible = IsAvailable;
    }

    public event EventHandler? OpenRequested;
    public event EventHandler? RescanRequested;
    public event EventHandler? SignOutRequested;
    public event EventHandler? QuitRequested;

    /// <summary>The window the icon belongs to.</summary>
    public IntPtr WindowHandle { get; }

    public bool IsAvailable { get; }

    public void UpdateState(bool hasProductAccess, bool isScanning, bool canRescan)
    {
        _rescan.Header = isScanning ? AppStrings.TrayRescanScanningAction : AppStrings.RescanAction;
        _rescan.IsEnabled = hasProductAccess && canRescan;
        _signOut.IsVisible = hasProductAccess;
    }

    public void Dispose()
    {
        _trayIcon.IsVisible = false;
        _trayIcon.Dispose();
    }
}
