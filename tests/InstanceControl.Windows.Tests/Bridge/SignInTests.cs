/*
 * Exercise the sign-in flow end to end against a local account service started for each test. Each
 * test builds a controller over a data folder, drives StartAsync, SignInAsync or SignOutAsync, and
 * then checks three things: the controller's State, the session file under Bridge in that folder,
 * and the sessions the service recorded. Building a second controller on the same folder models an
 * app restart on that device, so what the first controller saved is what the second one loads.
 */
using InstanceControl.Windows.App.Resources;
using InstanceControl.Windows.App.ViewModels;
using InstanceControl.Windows.Core;

namespace InstanceControl.Windows.Tests.Bridge;

public sealed class SignInTests
{
    [Fact]
    public async Task SignInReachesAccessAndARestartRestoresTheSavedSession()
    {
        // Disposing the host stops every controller it made and deletes their folders, so no test
        // needs cleanup of its own.
        await using var host = await StubHost.StartAsync();
        var folder = host.NewFolder();
        var first = await host.SignedInAsync(folder);
        await first.StopAsync();

        var restarted = host.Controller(folder);
        // Until StartAsync runs, a new controller reports that it is still checking
        // authentication, and only StartAsync clears the flag.
        Assert.True(restarted.State.IsCheckingAuthentication);
        await restarted.StartAsync();

        Assert.True(restarted.State.ProductAccessGranted);
        Assert.False(restarted.State.IsCheckingAuthentication);
        // The saved session file is read as text and must not hold the password in plain form.
        Assert.DoesNotContain(StubHost.Password, File.ReadAllText(Path.Combine(folder, "Bridge", "session.v1.bin")));
    }

    [Fact]
    public async Task SignOutEndsTheSessionAndForgetsIt()
    {
        await using var host = await StubHost.StartAsync();
        var folder = host.NewFolder();
        var controller = await host.SignedInAsync(folder);

        await controller.SignOutAsync();

        Assert.False(controller.State.IsAuthenticated);
        Assert.False(File.Exists(Path.Combine(folder, "Bridge", "session.v1.bin")));
        // Sign-out must mark every session the service issued as revoked, not only delete the
        // local file.
        Assert.All(host.State.Sessions, session => Assert.NotNull(session.RevokedAt));
        var restarted = host.Controller(folder);
        await restarted.StartAsync();
        Assert.False(restarted.State.IsAuthenticated);
    }

    [Fact]
    public async Task FailedSignInsReportTheirKind()
    {
        await using var host = await StubHost.StartAsync();
        var controller = host.Controller();
        await controller.StartAsync();

        await controller.SignInAsync(StubHost.Email, "wrong password here");
        Assert.Equal(AccountApiErrorKind.InvalidCredentials, controller.State.AuthenticationErrorKind);
        Assert.False(controller.State.IsAuthenticated);

        // The host's State is the service's live data, so changing an account here changes how the
        // next sign-in is answered.
        host.State.Accounts[StubHost.Email].Activated = false;
        await controller.SignInAsync(StubHost.Email, StubHost.Password);
        Assert.Equal(AccountApiErrorKind.EmailVerificationRequired, controller.State.AuthenticationErrorKind);

        host.State.Accounts[StubHost.Email].FailedAttempts = 5;
        await controller.SignInAsync(StubHost.Email, StubHost.Password);
        Assert.Equal(AccountApiErrorKind.RateLimited, controller.State.AuthenticationErrorKind);

        // Once the service is stopped the request cannot connect, which is reported as a transport
        // error with a message set.
        await host.StopServiceAsync();
        await controller.SignInAsync(StubHost.Email, StubHost.Password);
        Assert.Equal(AccountApiErrorKind.Transport, controller.State.AuthenticationErrorKind);
        Assert.NotNull(controller.State.ErrorMessage);
    }

    [Fact]
    public async Task RefusedSavedSessionLeavesTheSignInForm()
    {
        await using var host = await StubHost.StartAsync();
        var folder = host.NewFolder();
        await (await host.SignedInAsync(folder)).StopAsync();
        // Revoking every session on the service after the file was saved makes the saved session
        // one that the service refuses.
        host.State.Sessions.ForEach(session => session.RevokedAt = DateTimeOffset.UtcNow);

        var restarted = host.Controller(folder);
        await restarted.StartAsync();

        Assert.False(restarted.State.IsAuthenticated);
        Assert.False(restarted.State.IsCheckingAuthentication);
        // A refused session is deleted from disk, and the controller ends signed out rather than
        // stuck checking.
        Assert.False(File.Exists(Path.Combine(folder, "Bridge", "session.v1.bin")));
    }

    [Theory]
    [InlineData("not-an-email", "correct-horse-battery-staple", "AuthInvalidEmail")]
    [InlineData("user@example.com", "", "AuthPasswordRequired")]
    public async Task SignInFormValidatesBeforeCallingTheService(string email, string password, string message)
    {
        await using var host = await StubHost.StartAsync();
        var viewModel = new AuthenticationViewModel(host.Controller());
        viewModel.ApplyState(BridgeAppState.Initial with { IsCheckingAuthentication = false });
        viewModel.Email = email;
        viewModel.Password = password;

        Assert.False(await viewModel.SubmitAsync());

        // The expected text is read by name from the static property on AppStrings, so the test
        // follows whatever the resources hold.
        Assert.Equal(typeof(AppStrings).GetProperty(message)!.GetValue(null), viewModel.ValidationMessage);
        // An empty session list shows that validation stopped the submit before any call reached
        // the service.
        Assert.Empty(host.State.Sessions);
    }
}
