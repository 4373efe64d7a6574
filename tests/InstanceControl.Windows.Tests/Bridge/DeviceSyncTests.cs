/*
 * Checks that a signed-in controller publishes this device and a snapshot of its instances to the
 * account service. It also checks that the snapshot keeps being republished, and covers a service
 * without snapshot support, a switch of account, and a lost service. SignedInAsync returns only
 * once the sync status is Active. Fast shrinks the heartbeat and observe timings to milliseconds,
 * so lease renewal and failure counting happen within a test's wait.
 */
using InstanceControl.Stubs.AccountApi;
using InstanceControl.Windows.App.ViewModels;
using InstanceControl.Windows.Core;

namespace InstanceControl.Windows.Tests.Bridge;

public sealed class DeviceSyncTests
{
    /// <summary>
    /// An attempt every 200 ms against a 400 ms lease republishes before each lease ends. A failed
    /// heartbeat retries after 100 ms, and network retry delays are capped at 300 ms.
    /// </summary>
    private static readonly DeviceSyncOptions Fast = new()
    {
        HeartbeatAttemptInterval = TimeSpan.FromMilliseconds(200),
        HeartbeatLease = TimeSpan.FromMilliseconds(400),
        HeartbeatRetryDelay = TimeSpan.FromMilliseconds(100),
        MaximumNetworkRetryDelay = TimeSpan.FromMilliseconds(300),
        ObserveInterval = TimeSpan.FromMilliseconds(200),
    };

    private static async Task<BridgeController> SignedInAsync(StubHost host, DeviceSyncOptions? options = null)
    {
        // Without options the controller gets the default DeviceSyncOptions, with its normal
        // timings.
        var controller = host.Controller(sync: options ?? new DeviceSyncOptions());
        await controller.StartAsync();
        await controller.SignInAsync(StubHost.Email, StubHost.Password);
        await StubHost.EventuallyAsync(() => controller.State.Sync.Status == BridgeSyncStatus.Active);
        return controller;
    }

    [Fact]
    public async Task ThisDeviceAndASafeSnapshotOfItsInstancesReachTheService()
    {
        await using var host = await StubHost.StartAsync();
        host.AddInstance("claims", """{"displayName":"Claims QA","status":"running"}""");
        var controller = await SignedInAsync(host);
        var page = new DevicesViewModel(controller, null);
        page.ApplyState(controller.State);

        // The service holds both the flat IdeInstances list and the snapshot_v1 block, each with
        // the instance's title. The time the service received the session equals the controller's
        // LastSyncAt.
        var device = host.State.Devices[controller.State.Device!.DeviceId];
        Assert.Contains("account_device_snapshot_v1", controller.State.Device.ServerCapabilities);
        Assert.Equal("Claims QA", Assert.Single(device.Session!.IdeInstances).Title);
        Assert.Equal("Claims QA", Assert.Single(device.Session.SnapshotV1!.Instances).DisplayName);
        Assert.Equal(device.Session.ReceivedAt, controller.State.LastSyncAt);
        // The page reports the connection as active and the last sync as just now.
        Assert.Equal(App.Resources.AppStrings.ConnectionActive, page.ConnectionText);
        Assert.Equal(App.Resources.AppStrings.LastSyncedJustNow, page.LastSyncedText);
    }

    [Fact]
    public async Task FlatServiceGetsNoSnapshotBlockAndAChangeIsRepublished()
    {
        // With AnnounceSnapshotV1 off, the device sends only the flat list. An instance without a
        // displayName is titled by its folder name.
        await using var host = await StubHost.StartAsync(new AccountApiStubOptions { Accounts = [(StubHost.Email, StubHost.Password)], AnnounceSnapshotV1 = false });
        host.AddInstance("claims");
        var controller = await SignedInAsync(host);
        var device = host.State.Devices[controller.State.Device!.DeviceId];
        Assert.Null(device.Session!.SnapshotV1);
        Assert.Equal("claims", Assert.Single(device.Session.IdeInstances).Title);

        host.AddInstance("policy");
        // After the rescan the new instance is republished, so the flat list grows to two.
        await controller.RescanAsync();

        await StubHost.EventuallyAsync(() => device.Session!.IdeInstances.Count == 2);
    }

    [Fact]
    public async Task UnchangedSnapshotIsRepublishedBeforeTheLeaseEnds()
    {
        await using var host = await StubHost.StartAsync();
        var controller = await SignedInAsync(host, Fast);
        // With Fast timings LastSyncAt moves forward even though nothing changed, and no failures
        // are counted.
        var first = controller.State.LastSyncAt;

        await StubHost.EventuallyAsync(() => controller.State.LastSyncAt > first);
        Assert.Equal(0, controller.State.Sync.ConsecutiveFailures);
    }

    [Fact]
    public async Task ThisDeviceSignedInToAnotherAccountSyncsForThatAccount()
    {
        const string other = "other@example.com";
        await using var host = await StubHost.StartAsync(new AccountApiStubOptions { Accounts = [(StubHost.Email, StubHost.Password), (other, StubHost.Password)] });
        var controller = await SignedInAsync(host);
        await StubHost.EventuallyAsync(() => controller.State.CloneState.IsAvailable);
        // The test waits for cloning to be available before signing out, then signs in as the
        // second account with the same password.
        await controller.SignOutAsync();

        await controller.SignInAsync(other, StubHost.Password);

        await StubHost.EventuallyAsync(() => controller.State.Sync.Status == BridgeSyncStatus.Active && controller.State.CloneState.IsAvailable);
        // Once sync is Active again, the service files this device under the second account.
        Assert.Equal(other, host.State.Devices[controller.State.Device!.DeviceId].Account.Email);
    }

    [Fact]
    public async Task LostServiceShowsOfflineCountsFailuresAndRecovers()
    {
        await using var host = await StubHost.StartAsync();
        var controller = await SignedInAsync(host, Fast);
        var page = new DevicesViewModel(controller, null);

        // The stopped service leads to at least two consecutive failures, Offline status and an
        // offline page. The user stays signed in throughout.
        await host.StopServiceAsync();

        await StubHost.EventuallyAsync(() => controller.State.Sync.ConsecutiveFailures >= 2);
        page.ApplyState(controller.State);
        Assert.Equal(BridgeSyncStatus.Offline, controller.State.Sync.Status);
        Assert.True(page.IsOffline);
        Assert.Contains(App.Resources.AppStrings.NetworkUnavailableDescription, page.ConnectionDetail);
        Assert.True(controller.State.IsAuthenticated);

        // After the restart the status returns to Active and the failure count resets to zero.
        await host.RestartServiceAsync();
        await StubHost.EventuallyAsync(() => controller.State.Sync.Status == BridgeSyncStatus.Active);
        Assert.Equal(0, controller.State.Sync.ConsecutiveFailures);
    }
}
