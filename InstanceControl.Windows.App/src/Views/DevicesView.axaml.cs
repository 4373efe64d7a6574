/*
 * Code-behind of the Devices page. It takes the view model as DataContext and forwards button
 * clicks to it. The handlers are async void to fit the void event signature. Row buttons find
 * their row through their own DataContext.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using InstanceControl.Windows.App.ViewModels;

namespace InstanceControl.Windows.App.Views;

public partial class DevicesView : UserControl
{
    public DevicesView(DevicesViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>
    /// The cast throws if DataContext is replaced with another type.
    /// </summary>
    public DevicesViewModel ViewModel => (DevicesViewModel)DataContext!;

    private async void OnRescanClick(object? sender, RoutedEventArgs e) => await ViewModel.RescanAsync();

    private async void OnCloneRefreshClick(object? sender, RoutedEventArgs e) => await ViewModel.RefreshCloneRequestsAsync();

    private async void OnCopyPairingCodeClick(object? sender, RoutedEventArgs e) =>
        await ViewModel.CopyPairingCodeAsync(TopLevel.GetTopLevel(this)?.Clipboard);

    private async void OnCloneAcceptClick(object? sender, RoutedEventArgs e) => await OnCloneRow(sender, ViewModel.AcceptCloneRequestAsync);

    private async void OnCloneRejectClick(object? sender, RoutedEventArgs e) => await OnCloneRow(sender, ViewModel.RejectCloneRequestAsync);

    private async void OnCloneCancelClick(object? sender, RoutedEventArgs e) => await OnCloneRow(sender, ViewModel.CancelCloneRequestAsync);

    private async void OnClonePrepareClick(object? sender, RoutedEventArgs e) => await OnCloneRow(sender, ViewModel.PrepareCloneAsync);

    /// <summary>The row buttons sit in the request template, so their DataContext is the row.</summary>
    private static Task OnCloneRow(object? sender, Func<CloneRequestRowViewModel, CancellationToken, Task> action) =>
        sender is Control { DataContext: CloneRequestRowViewModel row } ? action(row, CancellationToken.None) : Task.CompletedTask;

    private void OnOpenFolderClick(object? sender, RoutedEventArgs e)
    {
        // Same pattern for instance rows. OpenFolder is synchronous, so there is nothing to await.
        if (sender is Control { DataContext: InstanceRowViewModel row })
            ViewModel.OpenFolder(row);
    }
}
