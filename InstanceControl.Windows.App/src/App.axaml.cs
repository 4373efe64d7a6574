/*
 * Starts the desktop app. Once Avalonia finishes initializing under a classic desktop lifetime, it
 * builds a bridge controller from environment settings and the assembly version, then shows the
 * main window, then starts the controller in the background. The window gets a quit callback that
 * stops the controller first, then closes the window and shuts the lifetime down.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using InstanceControl.Windows.Core;

namespace InstanceControl.Windows.App;

public partial class App : Application
{
    private BridgeController? _controller;
    private MainWindow? _mainWindow;
    /// <summary>
    /// Holds 0 until the first quit request swaps it to 1. It is an int so Interlocked.Exchange can
    /// swap it atomically.
    /// </summary>
    private int _quitRequested;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            _controller = BridgeController.Create(BridgeControllerSettings.FromEnvironment(ApplicationVersion()));
            _mainWindow = new MainWindow(_controller, () => RequestQuitAsync(desktop));
            desktop.MainWindow = _mainWindow;
            _mainWindow.Show();
            // Not awaited, so the window is already visible while startup runs. StartAsync catches
            // its own failures.
            _ = StartAsync();
        }

        base.OnFrameworkInitializationCompleted();
    }

    private async Task StartAsync()
    {
        try
        {
            await _controller!.StartAsync();
        }
        catch (Exception)
        {
            // Any startup exception becomes a failure display in the window instead of escaping
            // the fire-and-forget task.
            _mainWindow!.ShowInitializationFailure();
        }
    }

    /// <summary>Stops the controller, closes the window and ends the desktop lifetime, once.</summary>
    private async Task RequestQuitAsync(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // Only the first caller reads 0. Every later or concurrent call returns at once.
        if (Interlocked.Exchange(ref _quitRequested, 1) == 1)
            return;
        try
        {
            await _controller!.StopAsync();
        }
        finally
        {
            // In finally, so the window closes and the lifetime ends even when stopping the
            // controller throws.
            _mainWindow!.CloseForQuit();
            desktop.Shutdown();
        }
    }

    /// <summary>
    /// Drops build metadata after '+', so "1.2.3+abc" gives "1.2.3". Without the attribute the
    /// version is "1.0.0".
    /// </summary>
    private static string ApplicationVersion() =>
        typeof(App).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? "1.0.0";
}
