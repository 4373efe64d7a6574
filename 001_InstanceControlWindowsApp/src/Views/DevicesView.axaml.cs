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

    public DevicesViewModel ViewModel => (DevicesViewModel)DataContext!;

    private async void OnRescanClick(object? sender, RoutedEventArgs e) => await ViewModel.RescanAsync();

    private void OnOpenFolderClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: InstanceRowViewModel row })
            ViewModel.OpenFolder(row);
    }
}
