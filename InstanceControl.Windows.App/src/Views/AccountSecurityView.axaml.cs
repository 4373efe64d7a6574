/*
 * Code-behind for an Avalonia page that shows account sessions and passes each refresh or revoke
 * click to the DevicesViewModel set as DataContext in the constructor. Every call uses
 * CancellationToken.None, so none can be cancelled from here.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using InstanceControl.Windows.App.ViewModels;
using System.Threading;

namespace InstanceControl.Windows.App.Views;

public partial class AccountSecurityView : UserControl
{
    public AccountSecurityView(DevicesViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // The sessions and events are read each time the page is opened.
        AttachedToVisualTree += async (_, _) => await ViewModel.RefreshAccountSecurityAsync(CancellationToken.None);
    }

    /// <summary>
    /// Reads back the view model set in the constructor; the cast throws if DataContext is later
    /// replaced by another type.
    /// </summary>
    public DevicesViewModel ViewModel => (DevicesViewModel)DataContext!;

    private async void OnRefreshAccountSecurityClick(object? sender, RoutedEventArgs e)
    {
        await ViewModel.RefreshAccountSecurityAsync(CancellationToken.None);
    }

    private async void OnRevokeSessionClick(object? sender, RoutedEventArgs e)
    {
        // A revoke button inherits its row's DataContext, so clicks from anything not bound to a
        // session row do nothing.
        if (sender is Control { DataContext: AccountSecuritySessionRowViewModel session })
        {
            await ViewModel.RevokeAccountSessionAsync(session, CancellationToken.None);
        }
    }

    private async void OnRevokeOtherSessionsClick(object? sender, RoutedEventArgs e)
    {
        await ViewModel.RevokeOtherAccountSessionsAsync(CancellationToken.None);
    }

    private async void OnRevokeAllSessionsClick(object? sender, RoutedEventArgs e)
    {
        await ViewModel.RevokeAllAccountSessionsAsync(CancellationToken.None);
    }
}
