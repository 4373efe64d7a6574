/*
 * Two click handlers return the view to sign-in: each awaits the view model, clears related
 * inputs, then focuses the email box, conditionally for manual sign-in.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using InstanceControl.Windows.App.ViewModels;

namespace InstanceControl.Windows.App.Views;

public partial class AuthenticationView : UserControl
{
    private async void OnCancelPendingConfirmationClick(object? sender, RoutedEventArgs e)
    {
        // Inputs are cleared only after this await completes.
        await ViewModel.CancelPendingLoginAsync();
        ClearPendingConfirmationInput();
        EmailTextBox.Focus();
    }

    private async void OnUseManualSignInClick(object? sender, RoutedEventArgs e)
    {
        await ViewModel.UseManualSignInAsync();
        ClearPasswordInputs();
        if (ViewModel.IsCredentialFormVisible)
        {
            EmailTextBox.Focus();
        }
    }
}
