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
        host.AddInstance("claims", """{"displayName":"Claims QA","product":"claimCenter","status":"running","port":8080}""");
        var folder = host.NewFolder();
        var controller = await host.SignedInAsync(folder);
        var page = new DevicesViewModel(controller, null);
        controller.StateChanged += (_, state) => page.ApplyState(state);
        await ReadyAsync(controller);

        var claims = Assert.Single(controller.State.Instances);
        Assert.Equal("Claims QA", claims.DisplayName);
        Assert.Equal(Path.Combine(host.InstancesFolder, "claims"), claims.LocalPath);
        Assert.DoesNotContain("localPath", JsonSerializer.Serialize(claims), StringComparison.OrdinalIgnoreCase);
        Assert.Equal(host.InstancesFolder, Assert.Single(controller.State.ScanRoots));

        host.AddInstance("policy");
        await page.RescanAsync();
        await StubHost.EventuallyAsync(() => page.Instances.Count == 2);
        Assert.Equal(1, page.Instances.Count(row => row.IsRunning));

        await controller.StopAsync();
        Assert.Equal(BridgeDiscoveryStatus.Stopped, controller.State.Discovery.Status);
        Directory.Delete(host.InstancesFolder, recursive: true);
        var restarted = host.Controller(folder);
        await restarted.StartAsync();
        Assert.Equal(2, restarted.State.Instances.Length);
        Assert.True(restarted.State.Discovery.IsStale);
        await ReadyAsync(restarted);
        Assert.Equal(BridgeDiscoveryStatus.Failed, restarted.State.Discovery.Status);
        Assert.True(restarted.State.Discovery.IsStale);
        Assert.Equal(2, restarted.State.Instances.Length);
    }

    [Fact]
    public async Task FailureWithoutAResultShowsNoRows()
    {
        await using var host = await StubHost.StartAsync();
        Directory.Delete(host.InstancesFolder);
        var controller = await host.SignedInAsync();

        await ReadyAsync(controller);

        Assert.Equal(BridgeDiscoveryStatus.Failed, controller.State.Discovery.Status);
        Assert.False(controller.State.Discovery.IsStale);
        Assert.Empty(controller.State.Instances);
    }

    public static TheoryData<string, string, BridgeDiscoveryStatus> BrokenAgents => new()
    {
        { "/nonexistent/agent", "", BridgeDiscoveryStatus.StartFailed },
        { "/bin/sh", "exit 0", BridgeDiscoveryStatus.StartFailed },
        { "/bin/sh", "read hello; echo '{\"type\":\"hello\",\"protocolVersion\":2}'", BridgeDiscoveryStatus.Failed },
        { "/bin/sh", "read hello; head -c 1100000 /dev/zero | tr '\\0' a; echo", BridgeDiscoveryStatus.Failed },
    };

    [Theory]
    [MemberData(nameof(BrokenAgents))]
    public async Task BrokenAgentIsReportedAndNotRestartedWithoutEnd(string program, string script, BridgeDiscoveryStatus expected)
    {
        await using var host = await StubHost.StartAsync();
        var agent = new AgentProcessStartInfo(program, AppContext.BaseDirectory, script.Length == 0 ? [] : ["-c", script], new Dictionary<string, string>());
        var controller = host.Controller(agent: agent, sync: new DeviceSyncOptions { ObserveInterval = TimeSpan.FromMilliseconds(100) });
        await controller.StartAsync();
        await controller.SignInAsync(StubHost.Email, StubHost.Password);

        await StubHost.EventuallyAsync(() => controller.State.Discovery.Status == expected);
        if (program == "/bin/sh" && expected == BridgeDiscoveryStatus.StartFailed)
            Assert.Contains("too often", controller.State.Discovery.Message);
        Assert.Empty(controller.State.Instances);
    }
}
