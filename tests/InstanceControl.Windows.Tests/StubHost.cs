/*
 * Run an in-process account service on a loopback address and hand out controllers wired to it,
 * each over its own temp data folder. The host records every folder and controller it creates.
 * Disposing it stops those controllers, then the service, then deletes the folders, so tests need
 * only await using. All controllers share one instances folder for the discovery agent, and tests
 * change how the service answers through State.
 */
using System.Net.Http.Json;
using InstanceControl.Stubs.AccountApi;
using InstanceControl.Windows.Core;
using Microsoft.AspNetCore.Builder;

namespace InstanceControl.Windows.Tests;

/// <summary>The account service stand-in hosted on 127.0.0.1 for one test, with data folders for the app.</summary>
internal sealed class StubHost : IAsyncDisposable
{
    public const string Email = "user@example.com";
    public const string Password = "correct-horse-battery-staple";

    private readonly List<string> _folders = [];
    private readonly List<BridgeController> _controllers = [];
    private WebApplication _app = null!;

    public StubState State => _app.State();
    public Uri Address { get; private set; } = null!;
    public HttpClient Http { get; } = new();

    public static async Task<StubHost> StartAsync(AccountApiStubOptions? options = null)
    {
        var host = new StubHost();
        // Port 0 lets the system choose a free port, and the real address is read from Urls after
        // start, so Address is set only once StartAsync returns. The default options add the one
        // test account and a one-second poll interval.
        host._app = AccountApiStub.Build("http://127.0.0.1:0", options ?? new AccountApiStubOptions { Accounts = [(Email, Password)], PollAfterSeconds = 1 });
        await host._app.StartAsync();
        // The trailing slash makes relative paths, such as the publish path, resolve under the
        // base address instead of replacing its last segment.
        host.Address = new Uri(host._app.Urls.First() + "/");
        return host;
    }

    public string NewFolder()
    {
        var folder = Directory.CreateTempSubdirectory("icw-data-").FullName;
        _folders.Add(folder);
        return folder;
    }

    /// <summary>The folder that the discovery agent stand-in scans.</summary>
    public string InstancesFolder { get; } = Directory.CreateTempSubdirectory("icw-instances-").FullName;

    /// <summary>The controller as the app creates it, for a data folder (a device).</summary>
    public BridgeController Controller(string? folder = null, Uri? address = null, AgentProcessStartInfo? agent = null, DeviceSyncOptions? sync = null)
    {
        folder ??= NewFolder();
        // The state file sits under Bridge in the folder, beside the session file the sign-in
        // tests check, and each folder gets its own clone-worker data.
        var controller = BridgeController.Create(new BridgeControllerSettings(
            folder,
            Path.Combine(folder, "Bridge", "state.v1.json"),
            "1.0.0",
            address ?? Address,
            agent ?? Agent(),
            Worker(Path.Combine(folder, "clone-worker")))
        {
            // A 10 ms first restart delay and at most two attempts keep agent restarts short
            // during tests.
            AgentOptions = new DiscoveryAgentOptions { InitialRestartDelay = TimeSpan.FromMilliseconds(10), MaxRestartAttempts = 2 },
            SyncOptions = sync ?? new DeviceSyncOptions(),
        });
        _controllers.Add(controller);
        return controller;
    }

    /// <summary>The discovery agent stand-in, scanning <see cref="InstancesFolder"/>.</summary>
    public AgentProcessStartInfo Agent() => new(
        "dotnet",
        AppContext.BaseDirectory,
        [Path.Combine(AppContext.BaseDirectory, "DiscoveryAgent.dll")],
        new Dictionary<string, string> { ["DISCOVERY_AGENT_STUB_ROOT"] = InstancesFolder });

    /// <summary>The clone worker stand-in, keeping its keys in the given folder.</summary>
    public static AgentProcessStartInfo Worker(string dataFolder) => new(
        "dotnet",
        AppContext.BaseDirectory,
        [Path.Combine(AppContext.BaseDirectory, "CloneWorker.dll")],
        new Dictionary<string, string> { ["CLONE_WORKER_STUB_DATA"] = dataFolder });

    public void AddInstance(string name, string settings = "{}")
    {
        Directory.CreateDirectory(Path.Combine(InstancesFolder, name));
        File.WriteAllText(Path.Combine(InstancesFolder, name, "instance.json"), settings);
    }

    /// <summary>
    /// Fails the calling test at once, with the controller's error message, when sign-in does not
    /// grant product access.
    /// </summary>
    public async Task<BridgeController> SignedInAsync(string? folder = null)
    {
        var controller = Controller(folder);
        await controller.StartAsync();
        await controller.SignInAsync(Email, Password);
        Assert.True(controller.State.ProductAccessGranted, controller.State.ErrorMessage);
        return controller;
    }

    /// <summary>
    /// Takes the most recent mail to that address, and throws if none was sent.
    /// </summary>
    public OutboxMail LastMail(string to) => State.Outbox.Last(mail => mail.To == to);

    public Task OpenAsync(string link) => Http.GetStringAsync(link);

    public Task PublishAsync(string kind, string version) =>
        Http.PostAsync(new Uri(Address, $"stub/legal/{kind}/publish?version={version}"), null);

    public async Task StopServiceAsync() => await _app.StopAsync();

    /// <summary>Serves the same state again on the same address, as a restarted service would.</summary>
    public async Task RestartServiceAsync()
    {
        // State is read before disposing because it is reached through the running app; the new
        // app reuses those options and that data on the same address.
        var state = State;
        await _app.DisposeAsync();
        _app = AccountApiStub.Build(Address.ToString().TrimEnd('/'), state.Options, state);
        await _app.StartAsync();
    }

    /// <summary>
    /// Polls every 50 ms and fails the test once the deadline passes without the condition holding.
    /// </summary>
    public static async Task EventuallyAsync(Func<bool> condition, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "The expected state did not arrive in time.");
            await Task.Delay(50);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Controllers are stopped before the service is disposed and before their folders are
        // deleted.
        foreach (var controller in _controllers)
            await controller.StopAsync();
        await _app.DisposeAsync();
        Http.Dispose();
        // Folders that no longer exist are skipped, and the instances folder is added so it is
        // removed too.
        foreach (var folder in _folders.Append(InstancesFolder).Where(Directory.Exists))
            Directory.Delete(folder, recursive: true);
    }
}
