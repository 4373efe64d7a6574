/*
 * Backs a sign-in and account-creation screen. It keeps the typed email, password, confirmation
 * and step-up code, checks them locally, and sends accepted requests to an IBridgeController.
 * Results from the controller come back through ApplyState, which copies a BridgeAppState snapshot
 * into fields and re-raises every dependent property. Visibility follows a fixed precedence: the
 * whole form is hidden while authentication is being checked, then pending step-up and
 * registration activation override both password recovery and the credential form. Each async
 * command sets _isSubmitting and raises the busy-related properties before awaiting, then resets
 * the flag and raises them again in finally.
 */
using InstanceControl.Windows.App.Presentation;
using InstanceControl.Windows.App.Resources;
using InstanceControl.Windows.Core;


namespace InstanceControl.Windows.App.ViewModels;

/// <summary>
/// Computed properties are not tracked automatically, so every mutation raises its dependents by
/// name. A new computed property must be added to each OnPropertiesChanged list whose inputs it
/// reads, or bound controls will show stale values.
/// </summary>
public sealed class AuthenticationViewModel : ObservableObject
{
	/// <summary>
	/// Optional capabilities are found by type tests against this controller (recovery,
	/// registration continuation, login step-up). When the controller lacks one, that command
	/// returns early or shows its failure message.
	/// </summary>
	private readonly IBridgeController _controller;
	private string _email = string.Empty;
	private string _password = string.Empty;
	private string _confirmation = string.Empty;
	/// <summary>
	/// Always held in the form produced by AccountPendingLoginEmailCode.NormalizeInput, so
	/// CanDecidePendingLogin validates and DecidePendingLoginAsync sends the normalized text.
	/// </summary>
	private string _pendingConfirmationCode = string.Empty;
	private string? _validationMessage;
	private string? _serviceMessage;
	private string? _emailMessage;
	private string? _passwordMessage;
	private string? _passwordRecoveryMessage;
	private bool _activationResendAvailable;
	/// <summary>
	/// Starts true, so the form is hidden and IsBusy is true until ApplyState or ShowStartupFailure
	/// sets it false.
	/// </summary>
	private bool _isCheckingAuthentication = true;
	/// <summary>
	/// Mirrors state.IsBusy from the controller, while _isSubmitting covers only this view model's
	/// own commands; IsBusy ORs both.
	/// </summary>
	private bool _isServiceBusy;
	private bool _isSubmitting;
	private bool _legalDocumentsAcknowledged;
	private bool _isLegalDocumentsLoading;
	/// <summary>
	/// Compared together with the documents' Identity in ApplyState; a change in either drops an
	/// earlier acknowledgement.
	/// </summary>
	private int _legalDocumentsRevision;
	private AccountLegalDocumentsResponse? _legalDocuments;
	private AccountLegalDocumentDisplayState? _legalDocumentDisplayState;
	private string? _legalDocumentsMessage;
	private AuthenticationMode _mode;
	private PasswordRecoveryStage _passwordRecoveryStage;
	/// <summary>
	/// The two snapshots from the last ApplyState; a non-null value switches the form to the
	/// step-up or activation panel.
	/// </summary>
	private BridgePendingLoginState? _pendingLogin;
	private BridgeRegistrationActivationState? _registrationActivation;

	public AuthenticationViewModel(IBridgeController controller)
	{
		_controller = controller;
	}

	public string Email
	{
		get => _email;
		set
		{
			// SetProperty returns false for an unchanged value, so messages are cleared only by a
			// real edit. Editing the email also withdraws activation guidance and the resend
			// option, which referred to the previous address.
			if (SetProperty(ref _email, value))
			{
				ValidationMessage = null;
				ServiceMessage = null;
				PasswordRecoveryMessage = null;
				ClearCredentialGuidance();
				OnPropertyChanged(nameof(CanRequestPasswordRecovery));
			}
		}
	}

	public string Password
	{
		// Write-only for bindings; the commands read the value internally.
		private get => _password;
		set
		{
			if (SetProperty(ref _password, value))
			{
				ValidationMessage = null;
				ServiceMessage = null;
				ClearCredentialGuidance();
			}
		}
	}

	public string Confirmation
	{
		private get => _confirmation;
		set
		{
			if (SetProperty(ref _confirmation, value))
			{
				ValidationMessage = null;
			}
		}
	}

	public string PendingConfirmationCode
	{
		private get => _pendingConfirmationCode;
		set
		{
			// The normalized value is what gets compared and stored, so input that normalizes to
			// the current code raises no change.
			var normalized = AccountPendingLoginEmailCode.NormalizeInput(value);
			if (SetProperty(ref _pendingConfirmationCode, normalized))
			{
				ValidationMessage = null;
				OnPropertyChanged(nameof(CanDecidePendingLogin));
			}
		}
	}

	public AuthenticationMode Mode
	{
		get => _mode;
		private set
		{
			// Re-selecting the current mode returns here, so typed passwords and the
			// acknowledgement are not wiped.
			if (!SetProperty(ref _mode, value))
			{
				return;
			}

			// A mode switch discards passwords, recovery state and the legal acknowledgement, so
			// an acknowledgement given in create mode never survives a switch away and back.
			ClearPasswords();
			ValidationMessage = null;
			ServiceMessage = null;
			ClearCredentialGuidance();
			SetPasswordRecoveryStage(PasswordRecoveryStage.Hidden);
			LegalDocumentsAcknowledged = false;
			OnPropertiesChanged(
				nameof(IsCreatingAccount),
				nameof(Heading),
				nameof(SubmitLabel),
				nameof(AlternateActionLabel),
				nameof(AccessibleDescription),
				nameof(CanSubmit),
				nameof(ShowsLegalDocumentStatus),
				nameof(ShowsLegalDocumentsMessage),
				nameof(CanRetryLegalDocuments),
				nameof(ShowsEmailActivationResend),
				nameof(ShowsPasswordActivationResend),
				nameof(ShowsForgotPassword));
		}
	}

	public bool IsCreatingAccount => Mode == AuthenticationMode.CreateAccount;

	public bool IsCheckingAuthentication
	{
		get => _isCheckingAuthentication;
		private set
		{
			// Almost every visibility and Can* property includes IsFormVisible or IsBusy, so all
			// of them are raised when checking starts or ends.
			if (!SetProperty(ref _isCheckingAuthentication, value)) return;
			OnPropertiesChanged(
				nameof(IsFormVisible), nameof(IsCredentialFormVisible), nameof(IsRegistrationActivationVisible), nameof(IsPendingStepUp), nameof(IsPasswordRecoveryVisible),
				nameof(IsPasswordRecoveryRequestVisible), nameof(IsPasswordRecoveryEmailSent),
				nameof(ShowsForgotPassword), nameof(IsBusy), nameof(CanSubmit), nameof(CanRequestPasswordRecovery),
				nameof(CanLeavePasswordRecovery), nameof(CanResendActivation),
				nameof(CanDecidePendingLogin), nameof(CanCancelPendingLogin), nameof(CanUseManualSignIn));
		}
	}

	public bool IsFormVisible => !IsCheckingAuthentication;

	/// <summary>
	/// Precedence of panels: step-up, then registration activation, then password recovery; the
	/// credential form shows only when none of them applies.
	/// </summary>
	public bool IsCredentialFormVisible =>
		IsFormVisible && !IsPendingStepUp && !IsRegistrationActivationVisible && RecoveryStage == PasswordRecoveryStage.Hidden;

	public bool IsPendingStepUp => IsFormVisible && _pendingLogin is not null;

	public bool IsRegistrationActivationVisible => IsFormVisible && _registrationActivation is not null;

	public string RegistrationActivationEmail => _registrationActivation?.Email ?? string.Empty;

	public string RegistrationActivationMessage => _registrationActivation?.Message ?? string.Empty;

	public bool IsWaitingForRegistrationActivation =>
		_registrationActivation?.IsWaitingForAutomaticSignIn == true;

	public string RegistrationManualSignInLabel => IsWaitingForRegistrationActivation
		? AppStrings.AuthRegistrationUseSignInInstead
		: AppStrings.AuthRegistrationGoToSignIn;

	public bool CanUseManualSignIn => IsRegistrationActivationVisible && !IsBusy;

	public PasswordRecoveryStage RecoveryStage => _passwordRecoveryStage;

	public bool IsPasswordRecoveryVisible =>
		IsFormVisible && !IsPendingStepUp && !IsRegistrationActivationVisible && RecoveryStage != PasswordRecoveryStage.Hidden;

	public bool IsPasswordRecoveryRequestVisible => IsPasswordRecoveryVisible && RecoveryStage == PasswordRecoveryStage.Request;

	public bool IsPasswordRecoveryEmailSent => IsPasswordRecoveryVisible && RecoveryStage == PasswordRecoveryStage.EmailSent;

	/// <summary>
	/// True while authentication is checked, while the controller reports busy, or while a command
	/// from this class is awaiting.
	/// </summary>
	public bool IsBusy => IsCheckingAuthentication || _isServiceBusy || _isSubmitting;

	/// <summary>
	/// In sign-in mode only the busy state and form visibility count. In create mode the documents
	/// must also be acknowledgeable and acknowledged. Example: create mode, documents loaded with
	/// state Current, box unchecked, gives false.
	/// </summary>
	public bool CanSubmit =>
		!IsBusy &&
		IsCredentialFormVisible &&
		(!IsCreatingAccount || (CanAcknowledgeLegalDocuments && LegalDocumentsAcknowledged));

	public bool ShowsForgotPassword => !IsCreatingAccount && IsCredentialFormVisible;

	/// <summary>
	/// Also requires a valid email, which is why the Email setter raises this property.
	/// </summary>
	public bool CanRequestPasswordRecovery =>
		IsPasswordRecoveryRequestVisible && !IsBusy && AccountEmailValidator.IsValid(Email);

	public bool CanLeavePasswordRecovery => IsPasswordRecoveryVisible && !IsBusy;

	public AccountLegalDocumentsResponse? LegalDocuments => _legalDocuments;

	public bool CanReviewLegalDocuments => _legalDocuments is not null;

	/// <summary>
	/// Only Current or UpdatedAccepted documents can be acknowledged; null or
	/// OnlineVerificationRequired blocks account creation.
	/// </summary>
	public bool CanAcknowledgeLegalDocuments =>
		_legalDocuments is not null &&
		LegalDocumentDisplayState is AccountLegalDocumentDisplayState.Current or AccountLegalDocumentDisplayState.UpdatedAccepted;

	public bool LegalDocumentsAcknowledged
	{
		get => _legalDocumentsAcknowledged;
		set
		{
			if (SetProperty(ref _legalDocumentsAcknowledged, value))
			{
				ValidationMessage = null;
				OnPropertyChanged(nameof(CanSubmit));
			}
		}
	}

	public AccountLegalDocumentDisplayState? LegalDocumentDisplayState => _legalDocumentDisplayState;

	public bool IsLegalDocumentsLoading => _isLegalDocumentsLoading;

	/// <summary>
	/// The status line appears only in create mode for loaded documents whose state is neither null
	/// nor Current. LegalDocumentStatus gives text for UpdatedAccepted and
	/// OnlineVerificationRequired and an empty string for anything else.
	/// </summary>
	public bool ShowsLegalDocumentStatus =>
		IsCreatingAccount && _legalDocuments is not null && LegalDocumentDisplayState is not (null or AccountLegalDocumentDisplayState.Current);

	public string LegalDocumentStatus => LegalDocumentDisplayState switch
	{
		AccountLegalDocumentDisplayState.UpdatedAccepted => "Updated - review required",
		AccountLegalDocumentDisplayState.OnlineVerificationRequired => "Online verification required",
		_ => string.Empty
	};

	public string? LegalDocumentsMessage => _legalDocumentsMessage;

	public bool ShowsLegalDocumentsMessage => IsCreatingAccount && !string.IsNullOrWhiteSpace(LegalDocumentsMessage);

	/// <summary>
	/// Retry is offered in create mode while nothing is loading, when the documents are missing or
	/// need online verification.
	/// </summary>
	public bool CanRetryLegalDocuments => IsCreatingAccount && !IsLegalDocumentsLoading && (_legalDocuments is null || LegalDocumentDisplayState == AccountLegalDocumentDisplayState.OnlineVerificationRequired);

	/// <summary>
	/// Tied to CanSubmit, so resending is possible only while the credential form is usable; in
	/// create mode that also needs the legal acknowledgement.
	/// </summary>
	public bool CanResendActivation => _activationResendAvailable && CanSubmit;

	/// <summary>
	/// The resend link sits under the email field in create mode and under the password field in
	/// sign-in mode (ShowsPasswordActivationResend).
	/// </summary>
	public bool ShowsEmailActivationResend => _activationResendAvailable && IsCreatingAccount;

	public bool ShowsPasswordActivationResend => _activationResendAvailable && !IsCreatingAccount;

	/// <summary>
	/// Needs an emailed fallback and a code that AccountPendingLoginEmailCode accepts, in addition
	/// to an idle step-up panel.
	/// </summary>
	public bool CanDecidePendingLogin =>
		IsPendingStepUp && !IsBusy && _pendingLogin?.EmailFallbackSent == true &&
		AccountPendingLoginEmailCode.IsValid(_pendingConfirmationCode);

	public bool CanCancelPendingLogin => IsPendingStepUp && !IsBusy;

	public string PendingLoginDescription
	{
		get
		{
			// Method identifiers are matched ordinally and exactly; any others are ignored.
			// Example: methods ["telegram"] with EmailFallbackSent true give "Sign-in approval
			// required. Approve using Telegram, the email confirmation code below."
			var methods = _pendingLogin?.AvailableMethods ?? [];
			var choices = new List<string>();
			if (methods.Contains("trusted_device", StringComparer.Ordinal))
			{
				choices.Add("a trusted device");
			}

			if (methods.Contains("telegram", StringComparer.Ordinal))
			{
				choices.Add("Telegram");
			}

			if (_pendingLogin?.EmailFallbackSent == true)
			{
				choices.Add("the email confirmation code below");
			}

			return choices.Count == 0
				? "Sign-in approval required."
				: $"Sign-in approval required. Approve using {string.Join(", ", choices)}.";
		}
	}

	/// <summary>
	/// ExpiresAt is converted to local time and shown with the short time pattern "t".
	/// </summary>
	public string PendingLoginExpiry =>
		_pendingLogin is null
			? string.Empty
			: $"This request expires at {_pendingLogin.ExpiresAt.ToLocalTime():t}.";

	public bool CanUseEmailFallback => _pendingLogin?.EmailFallbackSent == true;

	public string Heading => IsCreatingAccount ? AppStrings.AuthCreateAccountHeading : AppStrings.AuthSignInHeading;

	public string SubmitLabel => IsCreatingAccount ? AppStrings.AuthCreateAccountButton : AppStrings.AuthSignInButton;

	public string AlternateActionLabel => IsCreatingAccount
		? AppStrings.AuthSignInAlternate
		: AppStrings.AuthCreateAccountAlternate;

	public string AccessibleDescription => IsCreatingAccount
		? AppStrings.AuthCreateAccountDescription
		: AppStrings.AuthSignInAccessibleDescription;

	/// <summary>
	/// VisibleMessage prefers this over ServiceMessage, so both setters raise VisibleMessage and
	/// HasVisibleMessage.
	/// </summary>
	public string? ValidationMessage
	{
		get => _validationMessage;
		private set
		{
			if (SetProperty(ref _validationMessage, value))
			{
				OnPropertiesChanged(nameof(VisibleMessage), nameof(HasVisibleMessage));
			}
		}
	}

	public string? ServiceMessage
	{
		get => _serviceMessage;
		private set
		{
			if (SetProperty(ref _serviceMessage, value))
			{
				OnPropertiesChanged(nameof(VisibleMessage), nameof(HasVisibleMessage));
			}
		}
	}

	public string? PasswordMessage
	{
		get => _passwordMessage;
		private set
		{
			if (SetProperty(ref _passwordMessage, value))
			{
				OnPropertyChanged(nameof(HasPasswordMessage));
			}
		}
	}

	public bool HasPasswordMessage => !string.IsNullOrWhiteSpace(PasswordMessage);

	public string? EmailMessage
	{
		get => _emailMessage;
		private set
		{
			if (SetProperty(ref _emailMessage, value))
			{
				OnPropertyChanged(nameof(HasEmailMessage));
			}
		}
	}

	public bool HasEmailMessage => !string.IsNullOrWhiteSpace(EmailMessage);

	public string? PasswordRecoveryMessage
	{
		get => _passwordRecoveryMessage;
		private set
		{
			if (SetProperty(ref _passwordRecoveryMessage, value))
			{
				OnPropertyChanged(nameof(HasPasswordRecoveryMessage));
			}
		}
	}

	public bool HasPasswordRecoveryMessage => !string.IsNullOrWhiteSpace(PasswordRecoveryMessage);

	/// <summary>
	/// Local validation text hides any service error until the user edits a field, since each field
	/// setter clears ValidationMessage.
	/// </summary>
	public string? VisibleMessage => ValidationMessage ?? ServiceMessage;

	public bool HasVisibleMessage => !string.IsNullOrWhiteSpace(VisibleMessage);

	/// <summary>
	/// The recovery stage is hidden before Mode is set because the Mode setter does nothing when
	/// the mode is already SignIn, and recovery would otherwise stay open.
	/// </summary>
	public void ShowSignIn()
	{
		SetPasswordRecoveryStage(PasswordRecoveryStage.Hidden);
		Mode = AuthenticationMode.SignIn;
	}

	public void ShowCreateAccount() => Mode = AuthenticationMode.CreateAccount;

	public void ToggleMode() => Mode = IsCreatingAccount
		? AuthenticationMode.SignIn
		: AuthenticationMode.CreateAccount;

	/// <summary>
	/// The snapshot fields are nulled directly, bypassing any setter, so their dependents are
	/// raised by hand at the end. The explicit clears run even when Mode was already SignIn and its
	/// setter returned early.
	/// </summary>
	public void ResetToSignInAfterSignOut()
	{
		_pendingLogin = null;
		_registrationActivation = null;
		Mode = AuthenticationMode.SignIn;
		SetPasswordRecoveryStage(PasswordRecoveryStage.Hidden);
		ClearPasswords();
		ClearPendingConfirmationCode();
		ClearCredentialGuidance();
		ValidationMessage = null;
		ServiceMessage = null;
		PasswordRecoveryMessage = null;
		LegalDocumentsAcknowledged = false;
		OnPropertiesChanged(
			nameof(IsCredentialFormVisible),
			nameof(IsRegistrationActivationVisible),
			nameof(IsPendingStepUp),
			nameof(ShowsForgotPassword),
			nameof(CanDecidePendingLogin),
			nameof(CanCancelPendingLogin),
			nameof(PendingLoginDescription),
			nameof(PendingLoginExpiry),
			nameof(CanUseEmailFallback),
			nameof(RegistrationActivationEmail),
			nameof(RegistrationActivationMessage),
			nameof(IsWaitingForRegistrationActivation),
			nameof(RegistrationManualSignInLabel),
			nameof(CanUseManualSignIn));
	}

	/// <summary>
	/// Recovery can open only from the sign-in credential form, because ShowsForgotPassword is
	/// false in create mode and whenever another panel is shown.
	/// </summary>
	public void ShowPasswordRecovery()
	{
		if (!ShowsForgotPassword)
		{
			return;
		}

		ClearPasswords();
		ClearCredentialGuidance();
		ValidationMessage = null;
		ServiceMessage = null;
		PasswordRecoveryMessage = null;
		SetPasswordRecoveryStage(PasswordRecoveryStage.Request);
	}

	/// <summary>
	/// Moves from the confirmation view back to the request view and keeps the entered email for a
	/// new request.
	/// </summary>
	public void SendAnotherPasswordRecoveryLink()
	{
		if (!CanLeavePasswordRecovery || !IsPasswordRecoveryEmailSent)
		{
			return;
		}

		PasswordRecoveryMessage = null;
		SetPasswordRecoveryStage(PasswordRecoveryStage.Request);
	}

	public void ReturnToSignIn()
	{
		if (!CanLeavePasswordRecovery)
		{
			return;
		}

		PasswordRecoveryMessage = null;
		ValidationMessage = null;
		ServiceMessage = null;
		SetPasswordRecoveryStage(PasswordRecoveryStage.Hidden);
	}

	/// <summary>
	/// The command returns without doing anything unless the request view is shown and nothing is
	/// busy.
	/// </summary>
	public async Task RequestPasswordRecoveryAsync(CancellationToken cancellationToken = default)
	{
		if (!IsPasswordRecoveryRequestVisible || IsBusy)
		{
			return;
		}

		if (!AccountEmailValidator.TryNormalize(Email, out var normalizedEmail))
		{
			PasswordRecoveryMessage = AppStrings.AuthInvalidEmail;
			return;
		}

		// The email is lowercased after validation. Writing it back to Email runs that setter,
		// which clears messages and credential guidance before the request starts.
		normalizedEmail = normalizedEmail.ToLowerInvariant();
		// Without the recovery capability the user gets the generic failure message and no request
		// is sent.
		if (_controller is not IAccountPasswordRecoveryController recoveryController)
		{
			PasswordRecoveryMessage = AppStrings.AuthPasswordRecoveryFailed;
			return;
		}

		Email = normalizedEmail;
		_isSubmitting = true;
		PasswordRecoveryMessage = null;
		OnPropertiesChanged(
			nameof(IsBusy),
			nameof(CanSubmit),
			nameof(CanRequestPasswordRecovery),
			nameof(CanLeavePasswordRecovery));

		try
		{
			var response = await recoveryController.RequestPasswordRecoveryAsync(
				normalizedEmail,
				cancellationToken);
			// Success needs Accepted and a message that matches this exact sentence, compared
			// ordinally. Anything else shows the failure message, and the stage stays at Request.
			if (!response.Accepted ||
				!string.Equals(response.Message, "If an account exists, recovery instructions will be sent.", StringComparison.Ordinal))
			{
				PasswordRecoveryMessage = AppStrings.AuthPasswordRecoveryFailed;
				return;
			}

			SetPasswordRecoveryStage(PasswordRecoveryStage.EmailSent);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
		}
		catch (AccountApiException exception)
		{
			// Rate limiting and transport errors have their own texts; every other API error kind
			// falls back to the generic failure.
			PasswordRecoveryMessage = exception.Kind switch
			{
				AccountApiErrorKind.RateLimited => AppStrings.AuthPasswordRecoveryRateLimited,
				AccountApiErrorKind.Transport => AppStrings.AuthPasswordRecoveryOffline,
				_ => AppStrings.AuthPasswordRecoveryFailed
			};
		}
		catch
		{
			PasswordRecoveryMessage = AppStrings.AuthPasswordRecoveryFailed;
		}
		finally
		{
			normalizedEmail = string.Empty;
			// Runs on success, failure, early return and cancellation, so the busy state is always
			// released.
			_isSubmitting = false;
			OnPropertiesChanged(
				nameof(IsBusy),
				nameof(CanSubmit),
				nameof(CanRequestPasswordRecovery),
				nameof(CanLeavePasswordRecovery));
		}
	}

	/// <summary>
	/// Returns whether the passwords were cleared. Create mode returns the controller's result.
	/// Sign-in returns true unless activation is pending. After a failure or cancellation the
	/// starting value is returned: true for sign-in, false for create mode.
	/// </summary>
	public async Task<bool> SubmitAsync(CancellationToken cancellationToken = default)
	{
		if (!CanSubmit)
		{
			return false;
		}

		if (!AccountEmailValidator.TryNormalize(Email, out var normalizedEmail))
		{
			ValidationMessage = AppStrings.AuthInvalidEmail;
			return false;
		}

		if (string.IsNullOrEmpty(Password))
		{
			ValidationMessage = AppStrings.AuthPasswordRequired;
			return false;
		}
		// The 15 to 256 character rule applies only to new accounts; sign-in accepts any non-empty
		// password.
		if (IsCreatingAccount && Password.Length is < 15 or > 256)
		{
			ValidationMessage = AppStrings.AuthPasswordLength;
			return false;
		}

		if (IsCreatingAccount && string.IsNullOrEmpty(Confirmation))
		{
			ValidationMessage = AppStrings.AuthPasswordConfirmationRequired;
			return false;
		}

		if (IsCreatingAccount &&
			!string.Equals(Password, Confirmation, StringComparison.Ordinal))
		{
			ValidationMessage = AppStrings.AuthPasswordMismatch;
			return false;
		}

		AccountLegalAcknowledgement? legalAcknowledgement = null;
		if (IsCreatingAccount)
		{
			// Checked again here even though CanSubmit covers it, so _legalDocuments is known to
			// be non-null when the acknowledgement is built from it.
			if (!CanAcknowledgeLegalDocuments || !LegalDocumentsAcknowledged || _legalDocuments is null)
			{
				ValidationMessage = "Review and confirm the current Terms of Use and Privacy Policy.";
				return false;
			}

			legalAcknowledgement = new AccountLegalAcknowledgement(_legalDocuments);
		}

		// Password and mode are captured before the await, so the branch, the failure message and
		// the clearing decision use submit-time values even if fields or mode change while
		// waiting.
		var password = Password;
		var creatingAccount = IsCreatingAccount;
		// Sign-in starts out clearing the passwords, and create mode keeps them unless the
		// controller reports success.
		var shouldClearPasswords = !creatingAccount;
		_isSubmitting = true;
		ServiceMessage = null;
		OnPropertiesChanged(nameof(IsBusy), nameof(CanSubmit), nameof(CanResendActivation));

		try
		{
			if (creatingAccount)
			{
				shouldClearPasswords = await _controller.CreateAccountAsync(
					normalizedEmail,
					password,
					legalAcknowledgement,
					cancellationToken);
				return shouldClearPasswords;
			}

			await _controller.SignInAsync(normalizedEmail, password, cancellationToken);
			// When the outcome requires email verification, the passwords are kept so
			// ResendActivationEmailAsync, which needs the password, can use them.
			shouldClearPasswords = !_activationResendAvailable &&
				_controller.State.AuthenticationErrorKind != AccountApiErrorKind.EmailVerificationRequired;
			return shouldClearPasswords;
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			return shouldClearPasswords;
		}
		catch
		{
			ServiceMessage = creatingAccount
				? AppStrings.AuthCreateAccountFailed
				: AppStrings.AuthSignInFailed;
			return shouldClearPasswords;
		}
		finally
		{
			password = string.Empty;
			// Create mode after a controller failure keeps the passwords, so the user can retry
			// without typing them again.
			if (shouldClearPasswords)
			{
				ClearPasswords();
			}
			_isSubmitting = false;
			// Also raises the step-up and manual sign-in properties, because a submit may have
			// started a pending login or registration activation.
			OnPropertiesChanged(nameof(IsBusy), nameof(CanSubmit), nameof(CanResendActivation), nameof(CanUseManualSignIn), nameof(CanDecidePendingLogin), nameof(CanCancelPendingLogin));
		}
	}

	/// <summary>
	/// Ends the registration continuation, then switches to SignIn; the Mode setter clears
	/// passwords and messages. On failure the activation panel stays and an error is shown.
	/// </summary>
	public async Task UseManualSignInAsync(CancellationToken cancellationToken = default)
	{
		if (!CanUseManualSignIn || _controller is not IAccountRegistrationContinuationController continuationController)
		{
			return;
		}
		_isSubmitting = true;
		OnPropertiesChanged(nameof(IsBusy), nameof(CanUseManualSignIn));
		try
		{
			await continuationController.CancelRegistrationContinuationForManualSignInAsync(cancellationToken);
			Mode = AuthenticationMode.SignIn;
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
		catch
		{
			ServiceMessage = AppStrings.AuthRegistrationManualSignInFailed;
		}
		finally
		{
			_isSubmitting = false;
			OnPropertiesChanged(nameof(IsBusy), nameof(CanSubmit), nameof(CanResendActivation), nameof(CanUseManualSignIn));
		}
	}

	/// <summary>
	/// Needs the email and password still held from the failed sign-in or the create form.
	/// </summary>
	public async Task ResendActivationEmailAsync(CancellationToken cancellationToken = default)
	{
		if (!CanResendActivation)
		{
			return;
		}

		if (!AccountEmailValidator.TryNormalize(Email, out var normalizedEmail))
		{
			ValidationMessage = AppStrings.AuthInvalidEmail;
			return;
		}

		// The pattern rejects null and lengths outside 15 to 256 and binds the accepted value to
		// currentPassword, even in sign-in mode.
		if (Password is not ({ Length: >= 15 and <= 256 } currentPassword))
		{
			ValidationMessage = AppStrings.AuthPasswordLength;
			return;
		}

		_isSubmitting = true;
		ServiceMessage = null;
		OnPropertiesChanged(nameof(IsBusy), nameof(CanSubmit), nameof(CanResendActivation));
		try
		{
			await _controller.ResendActivationEmailAsync(normalizedEmail, currentPassword, cancellationToken);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
		}
		catch
		{
			ServiceMessage = AppStrings.AuthActivationResendFailed;
		}
		finally
		{
			currentPassword = string.Empty;
			_isSubmitting = false;
			OnPropertiesChanged(nameof(IsBusy), nameof(CanSubmit), nameof(CanResendActivation));
		}
	}

	/// <summary>
	/// approve selects whether the emailed code confirms or rejects the pending login. The code is
	/// cleared in finally whatever the result, so a failed attempt needs the code entered again.
	/// </summary>
	public async Task DecidePendingLoginAsync(bool approve, CancellationToken cancellationToken = default)
	{
		if (!CanDecidePendingLogin ||
			_controller is not IAccountLoginStepUpController stepUpController)
		{
			return;
		}

		var code = PendingConfirmationCode;
		_isSubmitting = true;
		ServiceMessage = null;
		OnPropertiesChanged(nameof(IsBusy), nameof(CanSubmit), nameof(CanDecidePendingLogin), nameof(CanCancelPendingLogin));
		try
		{
			await stepUpController.DecidePendingLoginByEmailAsync(code, approve, cancellationToken);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
		}
		catch
		{
			ServiceMessage = "The sign-in confirmation could not be completed.";
		}
		finally
		{
			code = string.Empty;
			ClearPendingConfirmationCode();
			_isSubmitting = false;
			OnPropertiesChanged(nameof(IsBusy), nameof(CanSubmit), nameof(CanDecidePendingLogin), nameof(CanCancelPendingLogin));
		}
	}

	/// <summary>
	/// Unlike the other commands, this sets no busy flag and catches nothing, so exceptions reach
	/// the caller and the code is cleared only after success.
	/// </summary>
	public async Task CancelPendingLoginAsync(CancellationToken cancellationToken = default)
	{
		if (!CanCancelPendingLogin ||
			_controller is not IAccountLoginStepUpController stepUpController)
		{
			return;
		}

		await stepUpController.CancelPendingLoginAsync(cancellationToken);
		ClearPendingConfirmationCode();
	}

	public void ApplyState(BridgeAppState state)
	{
		// Previous values are captured before the snapshot overwrites them, so changes can be
		// detected later in this method.
		var previousPendingLoginId = _pendingLogin?.Id;
		var previousRegistration = _registrationActivation;
		var previousLegalDocumentsIdentity = _legalDocuments?.Identity;
		var previousLegalDocumentsRevision = _legalDocumentsRevision;
		_pendingLogin = state.PendingLogin;
		_registrationActivation = state.RegistrationActivation;
		if (_pendingLogin is not null)
		{
			PasswordRecoveryMessage = null;
			SetPasswordRecoveryStage(PasswordRecoveryStage.Hidden);
		}
		if (_registrationActivation is not null)
		{
			// Writes the field directly rather than using the Email setter, so ServiceMessage is
			// kept; the other state the setter would clear is cleared explicitly below.
			_email = _registrationActivation.Email;
			OnPropertyChanged(nameof(Email));
			PasswordRecoveryMessage = null;
			SetPasswordRecoveryStage(PasswordRecoveryStage.Hidden);
			ClearPasswords();
			ClearCredentialGuidance();
			ValidationMessage = null;
			LegalDocumentsAcknowledged = false;
		}
		_legalDocuments = state.LegalDocuments;
		_legalDocumentDisplayState = state.LegalDocumentDisplayState;
		_isLegalDocumentsLoading = state.IsLegalDocumentsLoading;
		_legalDocumentsMessage = state.LegalDocumentsMessage;
		_legalDocumentsRevision = state.LegalDocumentsRevision;
		// The field is written directly, so the notification comes in the legal-document batch
		// below. Example: same Identity but revision 3 after 2 resets the acknowledgement.
		if (previousLegalDocumentsIdentity != _legalDocuments?.Identity || previousLegalDocumentsRevision != _legalDocumentsRevision)
		{
			_legalDocumentsAcknowledged = false;
		}
		// Goes through the setter so the wide set of visibility properties is raised when checking
		// ends.
		IsCheckingAuthentication = state.IsCheckingAuthentication;
		_isServiceBusy = state.IsBusy;

		// Once authenticated, any leftover error text is dropped.
		var serviceMessage = state.IsAuthenticated
			? null
			: NormalizeMessage(state.ErrorMessage);
		// Activation is detected by the error kind, or by an ordinal match of the message against
		// the "not activated" text.
		var activationRequired = state.AuthenticationErrorKind == AccountApiErrorKind.EmailVerificationRequired ||
			string.Equals(
				serviceMessage,
				AppStrings.AuthAccountNotActivated,
				StringComparison.Ordinal);
		var accountCreationFailure = state.AuthenticationErrorKind == AccountApiErrorKind.RegistrationFailed ||
			(IsCreatingAccount && activationRequired);
		// Sign-in needing activation: the hint goes under the password field, resend is enabled,
		// and the general message is suppressed. Create mode failure: a neutral message is shown
		// under the email field and resend is disabled. Otherwise the service message is shown.
		if (activationRequired && !IsCreatingAccount)
		{
			SetActivationResendAvailable(true);
			EmailMessage = null;
			PasswordMessage = AppStrings.AuthAccountNotActivated;
			ServiceMessage = null;
		}
		else if (IsCreatingAccount && accountCreationFailure)
		{
			SetActivationResendAvailable(false);
			EmailMessage = "If this email can be registered, an activation link will be sent.";
			PasswordMessage = null;
			ServiceMessage = null;
		}
		else
		{
			// Existing activation guidance survives a later state without the error, unless the
			// user is now authenticated.
			if (!_activationResendAvailable || state.IsAuthenticated)
			{
				EmailMessage = null;
				PasswordMessage = null;
			}
			ServiceMessage = serviceMessage;
		}

		OnPropertiesChanged(
			nameof(IsBusy),
			nameof(CanSubmit),
			nameof(CanRequestPasswordRecovery),
			nameof(CanLeavePasswordRecovery),
			nameof(CanResendActivation));

		OnPropertiesChanged(
			nameof(LegalDocuments),
			nameof(CanReviewLegalDocuments),
			nameof(CanAcknowledgeLegalDocuments),
			nameof(LegalDocumentsAcknowledged),
			nameof(IsLegalDocumentsLoading),
			nameof(ShowsLegalDocumentStatus),
			nameof(LegalDocumentStatus),
			nameof(LegalDocumentsMessage),
			nameof(ShowsLegalDocumentsMessage),
			nameof(CanRetryLegalDocuments));
		// A different pending login Id, including one that appears or disappears, discards the
		// code typed for the earlier request.
		if (previousPendingLoginId != _pendingLogin?.Id)
		{
			ClearPendingConfirmationCode();
		}
		OnPropertiesChanged(
			nameof(IsFormVisible),
			nameof(IsCredentialFormVisible),
			nameof(IsRegistrationActivationVisible),
			nameof(IsPendingStepUp),
			nameof(ShowsForgotPassword),
			nameof(CanDecidePendingLogin),
			nameof(CanCancelPendingLogin),
			nameof(PendingLoginDescription),
			nameof(PendingLoginExpiry),
			nameof(CanUseEmailFallback),
			nameof(ShowsEmailActivationResend),
			nameof(ShowsPasswordActivationResend));
		OnPropertiesChanged(
			nameof(RegistrationActivationEmail),
			nameof(RegistrationActivationMessage),
			nameof(IsWaitingForRegistrationActivation),
			nameof(RegistrationManualSignInLabel),
			nameof(CanUseManualSignIn));
		if (previousRegistration is not null && _registrationActivation is null)
		{
			OnPropertyChanged(nameof(IsCredentialFormVisible));
		}

		// Authentication closes recovery and wipes passwords and guidance regardless of the
		// branches above.
		if (state.IsAuthenticated)
		{
			PasswordRecoveryMessage = null;
			SetPasswordRecoveryStage(PasswordRecoveryStage.Hidden);
			ClearPasswords();
			ClearCredentialGuidance();
			ValidationMessage = null;
		}
	}

	/// <summary>
	/// Writes the fields directly, so unlike the Password and Confirmation setters it leaves
	/// validation and service messages in place.
	/// </summary>
	public void ClearPasswords()
	{
		_password = string.Empty;
		_confirmation = string.Empty;
		OnPropertiesChanged(nameof(Password), nameof(Confirmation));
	}

	public void ClearPendingConfirmationCode()
	{
		_pendingConfirmationCode = string.Empty;
		OnPropertiesChanged(nameof(PendingConfirmationCode), nameof(CanDecidePendingLogin));
	}

	/// <summary>
	/// Ends the checking state so the form appears with the error; a blank message becomes null and
	/// shows nothing.
	/// </summary>
	public void ShowStartupFailure(string message)
	{
		IsCheckingAuthentication = false;
		_isServiceBusy = false;
		ClearCredentialGuidance();
		ServiceMessage = NormalizeMessage(message);
		OnPropertiesChanged(nameof(IsBusy), nameof(CanSubmit), nameof(CanResendActivation));
	}

	/// <summary>
	/// Only delegates and sets no busy flag; the legal-document properties change only when
	/// ApplyState receives a new state.
	/// </summary>
	public Task RefreshLegalDocumentsAsync(CancellationToken cancellationToken = default) =>
		_controller.RefreshLegalDocumentsAsync(cancellationToken);

	/// <summary>
	/// Removes the per-field hints together with the resend option, since the hints describe why
	/// resending is offered.
	/// </summary>
	private void ClearCredentialGuidance()
	{
		EmailMessage = null;
		PasswordMessage = null;
		SetActivationResendAvailable(false);
	}

	/// <summary>
	/// Returns early when nothing changes, to avoid raising notifications that are not needed.
	/// </summary>
	private void SetActivationResendAvailable(bool available)
	{
		if (_activationResendAvailable == available)
		{
			return;
		}

		_activationResendAvailable = available;
		OnPropertiesChanged(
			nameof(CanResendActivation),
			nameof(ShowsEmailActivationResend),
			nameof(ShowsPasswordActivationResend));
	}

	/// <summary>
	/// The stage affects form visibility, submit and resend availability, so all of those are
	/// raised together.
	/// </summary>
	private void SetPasswordRecoveryStage(PasswordRecoveryStage stage)
	{
		if (_passwordRecoveryStage == stage)
		{
			return;
		}

		_passwordRecoveryStage = stage;
		OnPropertiesChanged(
			nameof(RecoveryStage),
			nameof(IsCredentialFormVisible),
			nameof(IsPasswordRecoveryVisible),
			nameof(IsPasswordRecoveryRequestVisible),
			nameof(IsPasswordRecoveryEmailSent),
			nameof(CanSubmit),
			nameof(ShowsForgotPassword),
			nameof(CanRequestPasswordRecovery),
			nameof(CanLeavePasswordRecovery),
			nameof(CanResendActivation));
	}

	/// <summary>
	/// Trims the text and maps null or blank to null. Example: "  Offline " becomes "Offline", and
	/// "   " becomes null, so HasVisibleMessage stays false.
	/// </summary>
	private static string? NormalizeMessage(string? message)
	{
		var normalized = message?.Trim();
		return string.IsNullOrEmpty(normalized) ? null : normalized;
	}
}
