using InstanceControl.Stubs.AccountApi;
using InstanceControl.Windows.App.Resources;
using InstanceControl.Windows.App.ViewModels;
using InstanceControl.Windows.Core;

namespace InstanceControl.Windows.Tests.Bridge;

/// <summary>Create account, activation resend, password recovery and sign-in approval.</summary>
public sealed class AccountJobsTests
{
    private const string NewEmail = "new@example.com";

    /// <summary>
    /// Waits for the legal documents because every registration needs an acknowledgement built from
    /// them.
    /// </summary>
    private static async Task<BridgeController> StartedAsync(StubHost host, string? folder = null)
    {
        var controller = host.Controller(folder);
        await controller.StartAsync();
        await StubHost.EventuallyAsync(() => controller.State.LegalDocuments is not null);
        return controller;
    }

    [Fact]
    public async Task CreatedAccountSignsInByItselfOnceTheActivationLinkIsOpened()
    {
        await using var host = await StubHost.StartAsync();
        var controller = await StartedAsync(host);
        Assert.Equal(AccountLegalDocumentDisplayState.Current, controller.State.LegalDocumentDisplayState);

        Assert.True(await controller.CreateAccountAsync(NewEmail, StubHost.Password, new AccountLegalAcknowledgement(controller.State.LegalDocuments!)));
        Assert.True(controller.State.RegistrationActivation!.IsWaitingForAutomaticSignIn);
        // This pause only shows that no sign-in happens for 1.5 seconds while the activation link
        // is still unopened.
        await Task.Delay(1500);
        Assert.False(controller.State.IsAuthenticated);

        // Opening the link activates the account. The controller is still waiting, so it then
        // signs in without another call.
        await host.OpenAsync(host.LastMail(NewEmail).Link!);

        await StubHost.EventuallyAsync(() => controller.State.ProductAccessGranted);
        Assert.Null(controller.State.RegistrationActivation);
    }

    [Fact]
    public async Task RegistrationOfAKnownEmailEndsInSignInAndManualSignInStopsWaiting()
    {
        await using var host = await StubHost.StartAsync();
        var controller = await StartedAsync(host);
        var acknowledgement = new AccountLegalAcknowledgement(controller.State.LegalDocuments!);

        // A known email is still answered as a success. The wait then ends with
        // IsWaitingForAutomaticSignIn false and no session.
        Assert.True(await controller.CreateAccountAsync(StubHost.Email, StubHost.Password, acknowledgement));
        await StubHost.EventuallyAsync(() => controller.State.RegistrationActivation is { IsWaitingForAutomaticSignIn: false });
        Assert.False(controller.State.IsAuthenticated);

        Assert.True(await controller.CreateAccountAsync(NewEmail, StubHost.Password, acknowledgement));
        var viewModel = new AuthenticationViewModel(controller);
        viewModel.ShowCreateAccount();
        viewModel.ApplyState(controller.State);
        // The view model follows every later state change. canSubmit keeps the last CanSubmit
        // value that was raised.
        controller.StateChanged += (_, state) => viewModel.ApplyState(state);
        var canSubmit = false;
        viewModel.PropertyChanged += (_, change) => canSubmit = change.PropertyName == nameof(viewModel.CanSubmit) ? viewModel.CanSubmit : canSubmit;
        await viewModel.UseManualSignInAsync();
        Assert.True(canSubmit);
        Assert.False(viewModel.IsCreatingAccount);
        // After manual sign-in is chosen, opening the link must not sign in. The delay gives a
        // late automatic sign-in time to show.
        await host.OpenAsync(host.LastMail(NewEmail).Link!);
        await Task.Delay(1500);
        Assert.Null(controller.State.RegistrationActivation);
        Assert.False(controller.State.IsAuthenticated);
    }

    [Fact]
    public async Task RegistrationWithAnOutdatedAcknowledgementIsRefused()
    {
        await using var host = await StubHost.StartAsync();
        var controller = await StartedAsync(host);
        var acknowledgement = new AccountLegalAcknowledgement(controller.State.LegalDocuments!);
        // The acknowledgement above was built from the old terms, so publishing a new version
        // makes it outdated.
        await host.PublishAsync("terms", "2026-02");

        Assert.False(await controller.CreateAccountAsync(NewEmail, StubHost.Password, acknowledgement));

        // The refusal comes before any mail is sent, and the state takes up the new terms version.
        Assert.Empty(host.State.Outbox);
        Assert.Equal(AccountLegalDocumentDisplayState.UpdatedAccepted, controller.State.LegalDocumentDisplayState);
        Assert.Equal("2026-02", controller.State.LegalDocuments!.TermsOfUse.Version);
    }

    [Fact]
    public async Task LegalDocumentStatesFollowTheService()
    {
        await using var host = await StubHost.StartAsync();
        var controller = await StartedAsync(host);
        var revision = controller.State.LegalDocumentsRevision;

        // A refresh with no published change keeps the revision. Each change raises it by one.
        await controller.RefreshLegalDocumentsAsync();
        Assert.Equal(AccountLegalDocumentDisplayState.Current, controller.State.LegalDocumentDisplayState);
        Assert.Equal(revision, controller.State.LegalDocumentsRevision);

        await host.PublishAsync("privacy", "2026-03");
        await controller.RefreshLegalDocumentsAsync();
        Assert.Equal(AccountLegalDocumentDisplayState.UpdatedAccepted, controller.State.LegalDocumentDisplayState);
        Assert.Equal(revision + 1, controller.State.LegalDocumentsRevision);

        // Without the service, the last documents are kept but shown as needing online
        // verification.
        await host.StopServiceAsync();
        await controller.RefreshLegalDocumentsAsync();
        Assert.Equal(AccountLegalDocumentDisplayState.OnlineVerificationRequired, controller.State.LegalDocumentDisplayState);
        Assert.Equal("2026-03", controller.State.LegalDocuments!.PrivacyPolicy.Version);
        Assert.NotNull(controller.State.LegalDocumentsMessage);
    }

    [Fact]
    public async Task WithoutTheServiceNoDocumentsCanBeAcknowledged()
    {
        await using var host = await StubHost.StartAsync();
        // This controller is given an address with no account service, so the documents never
        // load.
        var controller = host.Controller(address: new Uri("http://127.0.0.1:9/"));
        await controller.StartAsync();
        await StubHost.EventuallyAsync(() => controller.State.LegalDocumentsMessage is not null);

        Assert.Null(controller.State.LegalDocuments);
        Assert.Null(controller.State.LegalDocumentDisplayState);
        // With no documents there is nothing to acknowledge, so a null acknowledgement is refused.
        Assert.False(await controller.CreateAccountAsync(NewEmail, StubHost.Password, null));
    }

    [Fact]
    public async Task ResendSendsANewActivationLink()
    {
        await using var host = await StubHost.StartAsync();
        var controller = await StartedAsync(host);
        await controller.CreateAccountAsync(NewEmail, StubHost.Password, new AccountLegalAcknowledgement(controller.State.LegalDocuments!));
        // Cancelling the wait lets the explicit sign-in run; it fails because the account is not
        // activated.
        await controller.CancelRegistrationContinuationForManualSignInAsync();
        await controller.SignInAsync(NewEmail, StubHost.Password);
        Assert.Equal(AccountApiErrorKind.EmailVerificationRequired, controller.State.AuthenticationErrorKind);

        await controller.ResendActivationEmailAsync(NewEmail, StubHost.Password);

        // Two mails reach the address: the first activation mail and the resent one. The link in
        // the resent mail activates the account.
        Assert.Equal(2, host.State.Outbox.Count(mail => mail.To == NewEmail));
        Assert.NotNull(controller.State.ErrorMessage);
        await host.OpenAsync(host.LastMail(NewEmail).Link!);
        await controller.SignInAsync(NewEmail, StubHost.Password);
        Assert.True(controller.State.ProductAccessGranted);
    }

    [Fact]
    public async Task RecoveryAnswersAlikeForAnyEmailAndMailsOnlyAnAccount()
    {
        await using var host = await StubHost.StartAsync();
        var controller = await StartedAsync(host);

        var known = await controller.RequestPasswordRecoveryAsync(StubHost.Email);
        var unknown = await controller.RequestPasswordRecoveryAsync("nobody@example.com");

        // Known and unknown addresses get the same answer, but only the known one gets a mail.
        Assert.Equal(known, unknown);
        Assert.True(known.Accepted);
        Assert.Equal(StubState.RecoveryMessage, known.Message);
        Assert.Single(host.State.Outbox);
        // After six accepted requests, five of them for the known address, the next one is rate
        // limited.
        for (var attempt = 0; attempt < 4; attempt++)
            await controller.RequestPasswordRecoveryAsync(StubHost.Email);
        var limited = await Assert.ThrowsAsync<AccountApiException>(() => controller.RequestPasswordRecoveryAsync(StubHost.Email));
        Assert.Equal(AccountApiErrorKind.RateLimited, limited.Kind);
    }

    [Fact]
    public async Task SignInFromAnotherDeviceNeedsApprovalByTheEmailedCode()
    {
        await using var host = await StubHost.StartAsync();
        // The account is already signed in on one device, so a second device's sign-in waits for
        // approval and emails a code.
        await host.SignedInAsync();
        var second = await StartedAsync(host);

        await second.SignInAsync(StubHost.Email, StubHost.Password);

        var pending = second.State.PendingLogin!;
        Assert.False(second.State.IsAuthenticated);
        Assert.True(pending.EmailFallbackSent);
        Assert.Contains("trusted_device", pending.AvailableMethods);
        await second.DecidePendingLoginByEmailAsync(host.LastMail(StubHost.Email).Code!, approve: true);
        Assert.True(second.State.ProductAccessGranted);
        Assert.Null(second.State.PendingLogin);
    }

    [Fact]
    public async Task DeniedOrExpiredApprovalClearsThePendingSignIn()
    {
        // The short poll interval and pending lifetime let the second pending sign-in expire while
        // the test waits.
        await using var host = await StubHost.StartAsync(new AccountApiStubOptions
        {
            Accounts = [(StubHost.Email, StubHost.Password)],
            PollAfterSeconds = 1,
            PendingLoginLifetime = TimeSpan.FromSeconds(2),
        });
        await host.SignedInAsync();
        var second = await StartedAsync(host);

        await second.SignInAsync(StubHost.Email, StubHost.Password);
        // A denial clears the pending sign-in at once and leaves its own message.
        await second.DecidePendingLoginByEmailAsync(host.LastMail(StubHost.Email).Code!, approve: false);
        Assert.Null(second.State.PendingLogin);
        Assert.Equal("The sign-in request was denied.", second.State.ErrorMessage);

        await second.SignInAsync(StubHost.Email, StubHost.Password);
        Assert.NotNull(second.State.PendingLogin);
        await StubHost.EventuallyAsync(() => second.State.PendingLogin is null);
        Assert.Equal("The sign-in request expired. Sign in again.", second.State.ErrorMessage);
        Assert.False(second.State.IsAuthenticated);
    }

    [Fact]
    public async Task CreateAccountFormChecksLengthMatchAndAcknowledgement()
    {
        await using var host = await StubHost.StartAsync();
        var controller = await StartedAsync(host);
        var viewModel = new AuthenticationViewModel(controller);
        viewModel.ApplyState(controller.State);
        viewModel.ShowCreateAccount();
        viewModel.Email = NewEmail;

        // Submitting is blocked until the documents are acknowledged.
        Assert.False(viewModel.CanSubmit);
        viewModel.LegalDocumentsAcknowledged = true;
        // "too-short" is 9 characters, which fails the length rule even though both fields match.
        viewModel.Password = "too-short";
        viewModel.Confirmation = "too-short";
        Assert.False(await viewModel.SubmitAsync());
        Assert.Equal(AppStrings.AuthPasswordLength, viewModel.ValidationMessage);

        viewModel.Password = StubHost.Password;
        viewModel.Confirmation = StubHost.Password + "x";
        Assert.False(await viewModel.SubmitAsync());
        Assert.Equal(AppStrings.AuthPasswordMismatch, viewModel.ValidationMessage);

        viewModel.Confirmation = StubHost.Password;
        // Only this valid submission sends mail, so the outbox holds exactly one message.
        Assert.True(await viewModel.SubmitAsync());
        Assert.Single(host.State.Outbox);
    }
}
