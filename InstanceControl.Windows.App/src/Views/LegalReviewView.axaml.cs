/*
 * Code-behind of the legal review page. It binds to its view model and opens the Terms or Privacy
 * document in a modal LegalDocumentWindow owned by the hosting window. Continue, retry and
 * sign-out clicks are forwarded to the view model's async methods.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using InstanceControl.Windows.App.ViewModels;
using InstanceControl.Windows.Core;

namespace InstanceControl.Windows.App.Views;

public partial class LegalReviewView : UserControl
{
    public LegalReviewView(LegalReviewViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    public LegalReviewViewModel ViewModel => (LegalReviewViewModel)DataContext!;

    /// <summary>
    /// Documents may be null before they load, and then nothing opens.
    /// </summary>
    private void OnTermsClick(object? sender, RoutedEventArgs e) => ShowDocument(ViewModel.Documents?.TermsOfUse);

    private void OnPrivacyClick(object? sender, RoutedEventArgs e) => ShowDocument(ViewModel.Documents?.PrivacyPolicy);

    private async void OnContinueClick(object? sender, RoutedEventArgs e) => await ViewModel.ContinueAsync();

    private async void OnRetryClick(object? sender, RoutedEventArgs e) => await ViewModel.RetryDocumentsAsync();

    private async void OnSignOutClick(object? sender, RoutedEventArgs e) => await ViewModel.SignOutAsync();

    private void ShowDocument(AccountLegalDocumentMetadata? document)
    {
        // Needs both a document and a hosting Window. The dialog's task is not awaited.
        if (document is not null && TopLevel.GetTopLevel(this) is Window owner)
            new LegalDocumentWindow(document).ShowDialog(owner);
    }
}
