/*
 * Code-behind for the sign-in view: it copies password box text into the view model, builds a
 * pending-login confirmation code from six single-character boxes, and resets inputs and focus
 * after view model actions. Code that writes into boxes itself first raises
 * _isClearingPasswordInputs or _isUpdatingPendingConfirmationInputs, and the change handlers
 * return early while a flag is set. The digit-box key handler is registered in the constructor
 * after InitializeComponent, because the named boxes exist only from then on. Async handlers await
 * the view model with CancellationToken.None and adjust the view only after the call finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using InstanceControl.Windows.App.ViewModels;
using InstanceControl.Windows.Core;

namespace InstanceControl.Windows.App.Views;

public partial class AuthenticationView : UserControl
{
    /// <summary>
    /// Geometry strings for the visibility toggle icon, parsed on each call to
    /// SetPasswordVisibility.
    /// </summary>
    private const string PasswordConcealedIconData =
        "M12,4.5 C7,4.5 2.73,7.61 1,12 C2.73,16.39 7,19.5 12,19.5 C17,19.5 21.27,16.39 23,12 C21.27,7.61 17,4.5 12,4.5 Z M12,17 C9.24,17 7,14.76 7,12 C7,9.24 9.24,7 12,7 C14.76,7 17,9.24 17,12 C17,14.76 14.76,17 12,17 Z M12,9 C10.34,9 9,10.34 9,12 C9,13.66 10.34,15 12,15 C13.66,15 15,13.66 15,12 C15,10.34 13.66,9 12,9 Z";

    private const string PasswordRevealedIconData =
        "M12,4.5 C7,4.5 2.73,7.61 1,12 C2.73,16.39 7,19.5 12,19.5 C17,19.5 21.27,16.39 23,12 C21.27,7.61 17,4.5 12,4.5 Z M12,17 C9.24,17 7,14.76 7,12 C7,9.24 9.24,7 12,7 C14.76,7 17,9.24 17,12 C17,14.76 14.76,17 12,17 Z M12,9 C10.34,9 9,10.34 9,12 C9,13.66 10.34,15 12,15 C13.66,15 15,13.66 15,12 C15,10.34 13.66,9 12,9 Z M2,3.4 L3.4,2 L22,20.6 L20.6,22 Z";

    /// <summary>
    /// Set only inside ClearPasswordInputs, so the emptied boxes do not push empty strings into the
    /// view model.
    /// </summary>
    private bool _isClearingPasswordInputs;
    /// <summary>
    /// Tracks the toggle state separately from PasswordInput.RevealPassword, and the lost-focus
    /// handler checks both.
    /// </summary>
    private bool _isPasswordRevealed;
    private bool _isPasswordConfirmationRevealed;
    /// <summary>
    /// Blocks re-entry while code rewrites digit boxes, since each write raises TextChanged again.
    /// </summary>
    private bool _isUpdatingPendingConfirmationInputs;

    public AuthenticationView(AuthenticationViewModel viewModel)
    {
        InitializeComponent();
        RegisterPendingConfirmationInputHandlers();

        DataContext = viewModel;
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Assumes DataContext still holds the view model set in the constructor; any other value makes
    /// the cast throw.
    /// </summary>
    public AuthenticationViewModel ViewModel => (AuthenticationViewModel)DataContext!;

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (ViewModel.IsCredentialFormVisible)
        {
            EmailTextBox.Focus();
        }
    }

    /// <summary>
    /// Mirrors the box into the view model on each edit, with null stored as empty.
    /// </summary>
    private void OnPasswordChanged(object? sender, TextChangedEventArgs e)
    {
        if (_isClearingPasswordInputs)
        {
            return;
        }

        ViewModel.Password = PasswordInput.Text ?? string.Empty;
    }

    private void OnPasswordConfirmationChanged(object? sender, TextChangedEventArgs e)
    {
        if (_isClearingPasswordInputs)
        {
            return;
        }

        ViewModel.Confirmation = PasswordConfirmationInput.Text ?? string.Empty;
    }

    private void OnPasswordVisibilityClick(object? sender, RoutedEventArgs e)
    {
        _isPasswordRevealed = !_isPasswordRevealed;
        SetPasswordVisibility(PasswordInput, PasswordVisibilityButton, PasswordVisibilityIcon, _isPasswordRevealed, true);
    }

    /// <summary>
    /// Hides a revealed password when focus leaves, without pulling focus back to the box.
    /// </summary>
    private void OnPasswordLostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_isPasswordRevealed && !PasswordInput.RevealPassword)
        {
            return;
        }

        _isPasswordRevealed = false;
        SetPasswordVisibility(PasswordInput, PasswordVisibilityButton, PasswordVisibilityIcon, false, false);
    }

    private void OnPasswordConfirmationVisibilityClick(object? sender, RoutedEventArgs e)
    {
        _isPasswordConfirmationRevealed = !_isPasswordConfirmationRevealed;
        SetPasswordVisibility(
            PasswordConfirmationInput,
            PasswordConfirmationVisibilityButton,
            PasswordConfirmationVisibilityIcon,
            _isPasswordConfirmationRevealed,
            true);
    }

    private void OnPasswordConfirmationLostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_isPasswordConfirmationRevealed && !PasswordConfirmationInput.RevealPassword)
        {
            return;
        }

        _isPasswordConfirmationRevealed = false;
        SetPasswordVisibility(
            PasswordConfirmationInput,
            PasswordConfirmationVisibilityButton,
            PasswordConfirmationVisibilityIcon,
            false,
            false);
    }

    /// <summary>
    /// Spreads whatever lands in one box across the following boxes, so pasting a whole code fills
    /// every box. Boxes are written with the guard flag set, and focus moves only after the flag is
    /// cleared.
    /// </summary>
    private void OnPendingConfirmationDigitChanged(object? sender, TextChangedEventArgs e)
    {
        if (_isUpdatingPendingConfirmationInputs ||
            sender is not TextBox input ||
            !TryGetPendingConfirmationIndex(input, out var index))
        {
            return;
        }

        var inputs = PendingConfirmationInputs();
        var text = input.Text ?? string.Empty;
        // Only the normalized characters are written back. A box whose text normalizes to nothing
        // is emptied.
        var digits = AccountPendingLoginEmailCode.NormalizeInput(text);
        var focusIndex = index;

        _isUpdatingPendingConfirmationInputs = true;
        try
        {
            if (text.Length == 0)
            {
                input.Text = string.Empty;
            }
            else if (digits.Length == 0)
            {
                input.Text = string.Empty;
            }
            else
            {
                // A full-length result restarts at the first box after clearing them all. A
                // shorter result fills forward from the edited box: if the box at index 2 yields
                // "47", box 2 gets "4", box 3 gets "7", and focus goes to index 4.
                var startIndex = digits.Length >= AccountPendingLoginEmailCode.Length ? 0 : index;
                if (startIndex == 0 && digits.Length >= AccountPendingLoginEmailCode.Length)
                {
                    foreach (var pendingInput in inputs)
                    {
                        pendingInput.Text = string.Empty;
                    }
                }

                // Caps the write at the last box. With a length of six, three characters at index
                // 4 give min(3, 2) = 2, the third is dropped, and focus stays on index 5.
                var digitCount = Math.Min(digits.Length, AccountPendingLoginEmailCode.Length - startIndex);
                for (var offset = 0; offset < digitCount; offset++)
                {
                    inputs[startIndex + offset].Text = digits[offset].ToString();
                }

                focusIndex = Math.Min(startIndex + digitCount, AccountPendingLoginEmailCode.Length - 1);
            }

            UpdatePendingConfirmationCode(inputs);
        }
        finally
        {
            _isUpdatingPendingConfirmationInputs = false;
        }

        inputs[focusIndex].Focus();
    }

    /// <summary>
    /// Left and Right move between boxes. Backspace on an empty box clears the previous box and
    /// moves focus there. Backspace on a non-empty box is left to the TextBox, whose change then
    /// reaches the digit handler.
    /// </summary>
    private void OnPendingConfirmationDigitKeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is not TextBox input || !TryGetPendingConfirmationIndex(input, out var index))
        {
            return;
        }

        var inputs = PendingConfirmationInputs();
        if (e.Key == Key.Left && index > 0)
        {
            e.Handled = true;
            inputs[index - 1].Focus();
            return;
        }

        if (e.Key == Key.Right && index < AccountPendingLoginEmailCode.Length - 1)
        {
            e.Handled = true;
            inputs[index + 1].Focus();
            return;
        }

        // Index 0 has no previous box, so backspace there is ignored.
        if (e.Key != Key.Back || !string.IsNullOrEmpty(input.Text) || index == 0)
        {
            return;
        }

        e.Handled = true;

        _isUpdatingPendingConfirmationInputs = true;
        try
        {
            inputs[index - 1].Text = string.Empty;
            UpdatePendingConfirmationCode(inputs);
        }
        finally
        {
            _isUpdatingPendingConfirmationInputs = false;
        }

        inputs[index - 1].Focus();
    }

    private void RegisterPendingConfirmationInputHandlers()
    {
        foreach (var input in PendingConfirmationInputs())
        {
            // Tunnel routing runs this handler before the TextBox's own key handling, and
            // handledEventsToo makes it run even when the event is already marked handled.
            input.AddHandler(InputElement.KeyDownEvent, OnPendingConfirmationDigitKeyDown, RoutingStrategies.Tunnel, true);
        }
    }

    private async void OnSubmitClick(object? sender, RoutedEventArgs e)
    {
        await SubmitAsync();
    }

    private async void OnResendActivationClick(object? sender, RoutedEventArgs e)
    {
        await ViewModel.ResendActivationEmailAsync(CancellationToken.None);
    }

    private async void OnRegistrationManualSignInClick(object? sender, RoutedEventArgs e)
    {
        await ViewModel.UseManualSignInAsync(CancellationToken.None);
        // Focus and clearing happen only if the manual sign-in call left the credential form
        // showing.
        if (ViewModel.IsCredentialFormVisible)
        {
            ClearPasswordInputs();
            EmailTextBox.Focus();
        }
    }

    private void OnForgotPasswordClick(object? sender, RoutedEventArgs e)
    {
        ViewModel.ShowPasswordRecovery();
        ClearPasswordInputs();
        RecoveryEmailTextBox.Focus();
    }

    private async void OnPasswordRecoverySubmitClick(object? sender, RoutedEventArgs e)
    {
        await ViewModel.RequestPasswordRecoveryAsync(CancellationToken.None);
    }

    private async void OnPasswordRecoveryKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || !ViewModel.CanRequestPasswordRecovery)
        {
            return;
        }

        e.Handled = true;
        await ViewModel.RequestPasswordRecoveryAsync(CancellationToken.None);
    }

    private void OnPasswordRecoverySendAnotherClick(object? sender, RoutedEventArgs e)
    {
        ViewModel.SendAnotherPasswordRecoveryLink();
        RecoveryEmailTextBox.Focus();
    }

    private void OnPasswordRecoveryReturnClick(object? sender, RoutedEventArgs e)
    {
        ViewModel.ReturnToSignIn();
        EmailTextBox.Focus();
    }

    private void OnTermsClick(object? sender, RoutedEventArgs e)
    {
        ShowLegalDocument(ViewModel.LegalDocuments?.TermsOfUse);
    }

    private void OnPrivacyClick(object? sender, RoutedEventArgs e)
    {
        ShowLegalDocument(ViewModel.LegalDocuments?.PrivacyPolicy);
    }

    private async void OnLegalRetryClick(object? sender, RoutedEventArgs e)
    {
        await ViewModel.RefreshLegalDocumentsAsync(CancellationToken.None);
    }

    /// <summary>
    /// Enter submits only while the view model allows it. Handled is set first so the key is not
    /// also processed elsewhere.
    /// </summary>
    private async void OnFormKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || !ViewModel.CanSubmit)
        {
            return;
        }

        e.Handled = true;
        await SubmitAsync();
    }

    private void OnAlternateActionClick(object? sender, RoutedEventArgs e)
    {
        ViewModel.ToggleMode();
        ClearPasswordInputs();
        EmailTextBox.Focus();
    }

    /// <summary>
    /// The code boxes are cleared after the decision call returns, whatever its outcome.
    /// </summary>
    private async void OnPendingApproveClick(object? sender, RoutedEventArgs e)
    {
        await ViewModel.DecidePendingLoginAsync(approve: true, CancellationToken.None);
        ClearPendingConfirmationInput();
    }

    private async void OnPendingDenyClick(object? sender, RoutedEventArgs e)
    {
        await ViewModel.DecidePendingLoginAsync(approve: false, CancellationToken.None);
        ClearPendingConfirmationInput();
    }

    /// <summary>
    /// Cancelling a pending login resets both password and code inputs and returns focus to the
    /// email box.
    /// </summary>
    private async void OnPendingCancelClick(object? sender, RoutedEventArgs e)
    {
        await ViewModel.CancelPendingLoginAsync(CancellationToken.None);
        ClearPasswordInputs();
        ClearPendingConfirmationInput();
        EmailTextBox.Focus();
    }

    /// <summary>
    /// Password boxes are cleared only when the view model reports success, so a rejected password
    /// remains for correction.
    /// </summary>
    private async Task SubmitAsync()
    {
        if (await ViewModel.SubmitAsync(CancellationToken.None))
        {
            ClearPasswordInputs();
        }
    }

    /// <summary>
    /// Because of the guard flag, the view model's Password and Confirmation keep their previous
    /// values while the boxes are emptied. Both boxes are also set back to concealed without taking
    /// focus.
    /// </summary>
    private void ClearPasswordInputs()
    {
        _isClearingPasswordInputs = true;
        try
        {
            PasswordInput.Text = string.Empty;
            PasswordConfirmationInput.Text = string.Empty;
            _isPasswordRevealed = false;
            _isPasswordConfirmationRevealed = false;
            SetPasswordVisibility(PasswordInput, PasswordVisibilityButton, PasswordVisibilityIcon, false, false);
            SetPasswordVisibility(
                PasswordConfirmationInput,
                PasswordConfirmationVisibilityButton,
                PasswordConfirmationVisibilityIcon,
                false,
                false);
        }
        finally
        {
            _isClearingPasswordInputs = false;
        }
    }

    /// <summary>
    /// Keeps the box, icon, tooltip and accessible name in step. When restoreFocus is true, the box
    /// is refocused and the caret is placed after the last character so typing continues at the
    /// end.
    /// </summary>
    private static void SetPasswordVisibility(
        TextBox input,
        Button button,
        PathIcon icon,
        bool revealPassword,
        bool restoreFocus)
    {
        input.RevealPassword = revealPassword;
        icon.Data = Geometry.Parse(revealPassword ? PasswordRevealedIconData : PasswordConcealedIconData);

        var label = revealPassword ? "Hide password" : "Show password";
        Avalonia.Automation.AutomationProperties.SetName(button, label);
        ToolTip.SetTip(button, label);

        if (restoreFocus)
        {
            input.Focus();
            input.CaretIndex = input.Text?.Length ?? 0;
        }
    }

    /// <summary>
    /// The change handler is blocked here, so the view model code is set to empty directly instead
    /// of being rebuilt from the boxes.
    /// </summary>
    private void ClearPendingConfirmationInput()
    {
        _isUpdatingPendingConfirmationInputs = true;
        try
        {
            foreach (var input in PendingConfirmationInputs())
            {
                input.Text = string.Empty;
            }

            ViewModel.PendingConfirmationCode = string.Empty;
        }
        finally
        {
            _isUpdatingPendingConfirmationInputs = false;
        }
    }

    /// <summary>
    /// A null document returns without showing anything, which covers legal documents that are not
    /// loaded or lack that entry. Inside a Window the document opens as a dialog owned by it;
    /// otherwise it opens as a standalone window.
    /// </summary>
    private void ShowLegalDocument(AccountLegalDocumentMetadata? document)
    {
        if (document is null)
        {
            return;
        }

        var window = new LegalDocumentWindow(document);
        if (TopLevel.GetTopLevel(this) is Window owner)
        {
            window.ShowDialog(owner);
            return;
        }

        window.Show();
    }

    /// <summary>
    /// Order matters: array position is the digit position that the Tag index and the focus moves
    /// rely on.
    /// </summary>
    private TextBox[] PendingConfirmationInputs() =>
        [
            PendingConfirmationDigit1Input,
            PendingConfirmationDigit2Input,
            PendingConfirmationDigit3Input,
            PendingConfirmationDigit4Input,
            PendingConfirmationDigit5Input,
            PendingConfirmationDigit6Input
        ];

    /// <summary>
    /// The box's position comes from its Tag parsed as an integer, so a Tag of "3" gives index 3. A
    /// missing or non-numeric Tag, or a value outside the code length, makes the handlers ignore
    /// the box.
    /// </summary>
    private static bool TryGetPendingConfirmationIndex(TextBox input, out int index)
    {
        if (!int.TryParse(input.Tag?.ToString(), out index))
        {
            return false;
        }

        return index is >= 0 and < AccountPendingLoginEmailCode.Length;
    }

    /// <summary>
    /// Empty boxes add nothing, so gaps collapse: boxes "1", "2", "", "4" give "124".
    /// </summary>
    private void UpdatePendingConfirmationCode(IReadOnlyList<TextBox> inputs)
    {
        ViewModel.PendingConfirmationCode = string.Concat(
            inputs.Select(input => input.Text ?? string.Empty));
    }
}
