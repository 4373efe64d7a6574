/*
 * Checks instance discovery by the controller's agent process. It covers which folders under the
 * instances folder become rows, which rows count as running, what a restarted controller shows
 * from the last run, and how scan and agent failures appear. ReadyAsync waits until discovery
 * reaches any of Ready, Failed or StartFailed, and each test then asserts which one it got. The
 * theory runs broken agent programs and expects each to be reported, not restarted without end.
 */
using System.Text.Json;
using InstanceControl.Windows.App.ViewModels;
using InstanceControl.Windows.Core;

namespace InstanceControl.Windows.Tests.Bridge;

public sealed class DiscoveryTests
{
    private static Task ReadyAsync(BridgeController controller) =>
        StubHost.EventuallyAsync(() => controller.State.Discovery.Status is BridgeDiscoveryStatus.Ready or BridgeDiscoveryStatus.Failed or BridgeDiscoveryStatus.StartFailed);

    [Fact]
    public async Task SignedInDeviceShowsDiscoveredInstancesRescansAndRetainsTheResult()
    {
        await using var host = await StubHost.StartAsync();
        // The loopback listener gives the claims instance an open port, while billing names port
        // 1. After the rescan exactly one of the three rows is running.
        using var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        host.AddInstance("claims", $$"""{"displayName":"Claims QA","product":"claimCenter","port":{{((System.Net.IPEndPoint)listener.LocalEndpoint).Port}}}""");
        host.AddInstance("billing", """{"port":1}""");
        var folder = host.NewFolder();
        var controller = await host.SignedInAsync(folder);
        var page = new DevicesViewModel(controller, null);
        await ReadyAsync(controller);
        // The page takes the controller's states on the test's thread, as the app's UI thread does.
        page.ApplyState(controller.State);

        Assert.Equal(2, page.Instances.Count);
        var claims = controller.State.Instances.Single(instance => instance.DisplayName == "Claims QA");
        Assert.Equal(Path.Combine(host.InstancesFolder, "claims"), claims.LocalPath);
        // The local path stays in the controller's state but is left out when the instance is
        // serialized to JSON.
        Assert.DoesNotContain("localPath", JsonSerializer.Serialize(claims), StringComparison.OrdinalIgnoreCase);
        // A folder with no instance in it must not become a row. The count after the rescan is
        // three: claims, billing and policy.
        Directory.CreateDirectory(Path.Combine(host.InstancesFolder, "not-an-instance"));

        host.AddInstance("policy");
        await page.RescanAsync();
        // ApplyState runs on every poll because the page changes only when it is given a state.
        await StubHost.EventuallyAsync(() => { page.ApplyState(controller.State); return page.Instances.Count == 3; });
        Assert.Equal(1, page.Instances.Count(row => row.IsRunning));

        await controller.StopAsync();
        Assert.Equal(BridgeDiscoveryStatus.Stopped, controller.State.Discovery.Status);
        // A new controller over the same folder first raises a state holding the instances from
        // the last run. The handler keeps the first non-empty state; its rows are all stale, and
        // they turn fresh once the new scan is Ready.
        var restarted = host.Controller(folder);
        var restartedPage = new DevicesViewModel(restarted, null);
        BridgeAppState? retained = null;
        restarted.StateChanged += (_, state) => retained ??= state.Instances.IsEmpty ? null : state;
        await restarted.StartAsync();
        restartedPage.ApplyState(retained!);
        Assert.Equal(3, restartedPage.Instances.Count);
        Assert.All(restartedPage.Instances, row => Assert.True(row.IsStale));
        await ReadyAsync(restarted);
        restartedPage.ApplyState(restarted.State);
        Assert.Equal(BridgeDiscoveryStatus.Ready, restarted.State.Discovery.Status);
        Assert.All(restartedPage.Instances, row => Assert.False(row.IsStale));
    }

    [Fact]
    public async Task FailedScanKeepsTheRowsMarkedStale()
    {
        await using var host = await StubHost.StartAsync();
        host.AddInstance("claims");
        var controller = await host.SignedInAsync();
        await ReadyAsync(controller);

        // Deleting the folder after a good scan makes the rescan fail. The last instance stays,
        // marked stale, with a message about the scan folder.
        Directory.Delete(host.InstancesFolder, recursive: true);
        await controller.RescanAsync();

        await StubHost.EventuallyAsync(() => controller.State.Discovery.Status == BridgeDiscoveryStatus.Failed);
        Assert.True(controller.State.Discovery.IsStale);
        Assert.Single(controller.State.Instances);
        Assert.Equal("The scan folder is not available.", controller.State.Discovery.Message);
    }

    [Fact]
    public async Task FailureWithoutAResultShowsNoRows()
    {
        await using var host = await StubHost.StartAsync();
        // With the folder gone before the first scan there is no earlier result. Failure therefore
        // leaves no rows and nothing stale.
        Directory.Delete(host.InstancesFolder);
        var controller = await host.SignedInAsync();

        await ReadyAsync(controller);

        Assert.Equal(BridgeDiscoveryStatus.Failed, controller.State.Discovery.Status);
        Assert.False(controller.State.Discovery.IsStale);
        Assert.Empty(controller.State.Instances);
    }

    /// <summary>
    /// Each case gives a program, an optional sh -c script and the expected status. A missing
    /// program and a shell that exits at once expect StartFailed. A shell replying with a
    /// protocolVersion 2 hello, with one line of about 1.1 million characters, or with text that is
    /// not JSON expects Failed.
    /// </summary>
    public static TheoryData<string, string, BridgeDiscoveryStatus> BrokenAgents => new()
    {
        { "/nonexistent/agent", "", BridgeDiscoveryStatus.StartFailed },
        { "/bin/sh", "exit 0", BridgeDiscoveryStatus.StartFailed },
        { "/bin/sh", "read hello; echo '{\"type\":\"hello\",\"protocolVersion\":2}'", BridgeDiscoveryStatus.Failed },
        { "/bin/sh", "read hello; head -c 1100000 /dev/zero | tr '\\0' a; echo", BridgeDiscoveryStatus.Failed },
        { "/bin/sh", "read hello; echo 'not json'", BridgeDiscoveryStatus.Failed },
    };

    [Theory]
    [MemberData(nameof(BrokenAgents))]
    public async Task BrokenAgentIsReportedAndNotRestartedWithoutEnd(string program, string script, BridgeDiscoveryStatus expected)
    {
        await using var host = await StubHost.StartAsync();
        // An empty script passes no arguments; otherwise the script runs through -c. The short
        // observe interval lets repeated restarts happen within the wait.
        var agent = new AgentProcessStartInfo(program, AppContext.BaseDirectory, script.Length == 0 ? [] : ["-c", script], new Dictionary<string, string>());
        var controller = host.Controller(agent: agent, sync: new DeviceSyncOptions { ObserveInterval = TimeSpan.FromMilliseconds(100) });
        await controller.StartAsync();
        await controller.SignInAsync(StubHost.Email, StubHost.Password);

        await StubHost.EventuallyAsync(() => controller.State.Discovery.Status == expected);
        // For the shell that exits at once, the message must say it stopped too often, so restarts
        // were given up.
        if (program == "/bin/sh" && expected == BridgeDiscoveryStatus.StartFailed)
            Assert.Contains("too often", controller.State.Discovery.Message);
        Assert.Empty(controller.State.Instances);
    }
}
