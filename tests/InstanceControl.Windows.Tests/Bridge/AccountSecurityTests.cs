/*
 * Checks account session management against an in-process account service from StubHost. It covers
 * listing sessions and security events, revoking one other session, revoking all sessions,
 * revoking the current one, and a reload that fails. Each test builds its own host and disposes it
 * with await using, so no state carries over between tests. SecondDeviceAsync gives a test two
 * live sessions on the same account.
 */
using InstanceControl.Windows.App.ViewModels;
using InstanceControl.Windows.Core;

namespace InstanceControl.Windows.Tests.Bridge;

public sealed class AccountSecurityTests
{
    /// <summary>
    /// Approves the second controller's pending login with the code from the last mail sent to the
    /// account. It asserts product access before returning, so later steps start from a fully
    /// signed-in second device.
    /// </summary>
    private static async Task<BridgeController> SecondDeviceAsync(StubHost host)
    {
        var second = host.Controller();
        await second.StartAsync();
        await second.SignInAsync(StubHost.Email, StubHost.Password);
        await second.DecidePendingLoginByEmailAsync(host.LastMail(StubHost.Email).Code!, approve: true);
        Assert.True(second.State.ProductAccessGranted);
        return second;
    }

    [Fact]
    public async Task RevokingTheOtherSessionLeavesOneAndItsTokenIsRefused()
    {
        await using var host = await StubHost.StartAsync();
        var first = await host.SignedInAsync();
        var second = await SecondDeviceAsync(host);
        var page = new DevicesViewModel(first, null);
        page.ApplyState(first.State);

        // ApplyState follows each action because the page changes only when it is given a state.
        await page.RefreshAccountSecurityAsync();
        page.ApplyState(first.State);
        // The two sessions belong to the first controller and to the one SecondDeviceAsync
        // approved. The approved login also leaves an "Additional sign-in check" event.
        Assert.Equal(2, page.SecuritySessions.Count);
        Assert.Contains(page.SecurityEvents, row => row.Title == "Additional sign-in check");
        var other = page.SecuritySessions.Single(row => !row.Session.Current);
        await page.RevokeAccountSessionAsync(other);
        page.ApplyState(first.State);

        // Exactly one row stays revocable and the first device keeps access. The second device
        // finds out on its next refresh, where its token is refused and it ends signed out.
        Assert.Single(page.SecuritySessions, row => row.CanRevoke);
        Assert.True(first.State.ProductAccessGranted);
        await second.RefreshAccountSecurityAsync();
        Assert.False(second.State.IsAuthenticated);
    }

    [Fact]
    public async Task RevokeAllSignsThisAppOut()
    {
        await using var host = await StubHost.StartAsync();
        var first = await host.SignedInAsync();
        await SecondDeviceAsync(host);
        await first.RefreshAccountSecurityAsync();

        // Revoking all sessions includes this app's own, so it signs out and every session the
        // host holds gets a RevokedAt.
        await first.RevokeAllAccountSessionsAsync();

        Assert.False(first.State.IsAuthenticated);
        Assert.All(host.State.Sessions, session => Assert.NotNull(session.RevokedAt));
    }

    [Fact]
    public async Task RevokingTheCurrentSessionAloneSignsOut()
    {
        await using var host = await StubHost.StartAsync();
        var controller = await host.SignedInAsync();
        await controller.RefreshAccountSecurityAsync();

        // With one session, Single() picks the current one. Revoking it signs this controller out
        // as revoke-all does.
        await controller.RevokeAccountSessionAsync(controller.State.AccountSecurity.Sessions.Single().Id);

        Assert.False(controller.State.IsAuthenticated);
    }

    [Fact]
    public async Task FailedLoadShowsAMessageAndKeepsTheLastLists()
    {
        await using var host = await StubHost.StartAsync();
        var controller = await host.SignedInAsync();
        await controller.RefreshAccountSecurityAsync();
        var sessions = controller.State.AccountSecurity.Sessions;

        // The stopped service makes the second refresh fail. Loading is cleared, a message is set,
        // and the sessions list still equals the earlier one.
        await host.StopServiceAsync();
        await controller.RefreshAccountSecurityAsync();

        Assert.False(controller.State.AccountSecurity.IsLoading);
        Assert.NotNull(controller.State.AccountSecurity.Message);
        Assert.Equal(sessions, controller.State.AccountSecurity.Sessions);
    }
}
