/*
 * Drives the instance-clone flow from this PC's side. A clone request posted to the service is
 * accepted here with the peer's pairing code, then accepted by the target through a stub endpoint.
 * After that it is prepared, which encrypts and uploads the instance data. SceneAsync builds the
 * shared setup, and the helpers call ApplyState after every action so the page stays in step with
 * the controller. Status reads the request status the service has stored. Further tests cover a
 * wrong code, an interrupted upload, metadata that does not match, and rejecting and cancelling.
 */
using System.Net.Http.Json;
using System.Text.Json;
using InstanceControl.Windows.App.Resources;
using InstanceControl.Windows.App.ViewModels;
using InstanceControl.Windows.Core;

namespace InstanceControl.Windows.Tests.Bridge;

public sealed class CloneTests
{
    /// <summary>
    /// Everything one test needs: the host, this PC's controller and page, the other device's
    /// public transfer identity, the id of the single instance, and the data folder the controller
    /// started with.
    /// </summary>
    private sealed record Scene(StubHost Host, BridgeController Controller, DevicesViewModel Page, WindowsTransferPublicIdentity Other, string InstanceId, string DataFolder);

    /// <summary>This PC signed in with one instance, and another device of the account made by the worker stand-in.</summary>
    private static async Task<Scene> SceneAsync(StubHost host)
    {
        host.AddInstance("claims", """{"displayName":"Claims QA"}""");
        // 1,500,000 random bytes give the upload more than one chunk, which the interrupted-upload
        // test relies on. They also set a lower bound for the ciphertext size.
        File.WriteAllBytes(Path.Combine(host.InstancesFolder, "claims", "data.bin"), System.Security.Cryptography.RandomNumberGenerator.GetBytes(1_500_000));
        var folder = host.NewFolder();
        var controller = await host.SignedInAsync(folder);
        var page = new DevicesViewModel(controller, null);
        // Waits, with a limit of 30 passed to EventuallyAsync, until cloning is available and
        // discovery is Ready. Only then does Instances hold the one instance that Single takes
        // below.
        await StubHost.EventuallyAsync(() => controller.State.CloneState.IsAvailable && controller.State.Discovery.Status == BridgeDiscoveryStatus.Ready, 30);
        // The other device's identity comes from a separate clone worker over a fresh folder and a
        // new random id. Registering it under the same email gives the service two devices on one
        // account.
        var other = await new WindowsCloneWorkerClient(StubHost.Worker(host.NewFolder())).GetIdentityAsync(Guid.NewGuid().ToString("D"), CancellationToken.None);
        var registered = await host.Http.PostAsJsonAsync(new Uri(host.Address, "stub/devices"), new Dictionary<string, object> { ["account_email"] = StubHost.Email, ["identity"] = other });
        registered.EnsureSuccessStatusCode();
        page.ApplyState(controller.State);
        return new Scene(host, controller, page, other, controller.State.Instances.Single().InstanceId, folder);
    }

    /// <summary>The page takes the controller's latest state, as the app's UI thread does.</summary>
    private static async Task RefreshedAsync(Scene scene)
    {
        await scene.Page.RefreshCloneRequestsAsync();
        scene.Page.ApplyState(scene.Controller.State);
    }

    private static async Task ActAsync(Scene scene, Func<DevicesViewModel, Task> action)
    {
        await action(scene.Page);
        scene.Page.ApplyState(scene.Controller.State);
    }

    private static async Task<CloneRequestRowViewModel> RequestAsync(Scene scene)
    {
        // Makes this PC the source and the other device the target for the scene's instance, with
        // a database transfer requested. The row is then found by the id the service returns,
        // after a refresh.
        var response = await scene.Host.Http.PostAsJsonAsync(new Uri(scene.Host.Address, "stub/clone-requests"), new Dictionary<string, object>
        {
            ["source_device_id"] = scene.Controller.State.Device!.DeviceId,
            ["target_device_id"] = scene.Other.DeviceId,
            ["source_ide_instance_id"] = scene.InstanceId,
            ["source_ide_title"] = "Claims QA",
            ["database_transfer_requested"] = true,
        });
        var id = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
        await RefreshedAsync(scene);
        return scene.Page.CloneRequests.Single(row => row.Id == id);
    }

    private static string Status(Scene scene, string id) => scene.Host.State.CloneRequests[id].Request.Status;

    /// <summary>
    /// Brings a request to the point where it can be prepared. This PC accepts with the peer's
    /// code, the target's acceptance is posted to the stub, and after a refresh CanPrepare must be
    /// true.
    /// </summary>
    private static async Task<CloneRequestRowViewModel> ReadyAsync(Scene scene)
    {
        var row = await RequestAsync(scene);
        row.PeerPairingCode = scene.Other.PairingCode!;
        await ActAsync(scene, page => page.AcceptCloneRequestAsync(row));
        (await scene.Host.Http.PostAsync(new Uri(scene.Host.Address, $"stub/clone-requests/{row.Id}/target-accept"), null)).EnsureSuccessStatusCode();
        await RefreshedAsync(scene);
        Assert.True(row.CanPrepare);
        return row;
    }

    [Fact]
    public async Task AcceptedRequestIsPreparedEncryptedAndUploaded()
    {
        await using var host = await StubHost.StartAsync();
        var scene = await SceneAsync(host);
        // The page shows this PC's own pairing code, but the transfer identity the service holds
        // for this device has none.
        Assert.Equal(scene.Controller.State.CloneState.LocalIdentity!.PairingCode, scene.Page.PairingCode);
        var device = host.State.Devices[scene.Controller.State.Device!.DeviceId];
        Assert.Null(device.TransferIdentity!.PairingCode);
        // Waits until the synced snapshot says this device can act as a clone source.
        await StubHost.EventuallyAsync(() => device.Session?.SnapshotV1?.Capabilities.InstanceCloneSource == true);

        var row = await RequestAsync(scene);
        Assert.True(row.NeedsPeerPairingCode);
        // The code is typed in lowercase with spaces in place of dashes. Acceptance still works,
        // so matching ignores case and those separators.
        row.PeerPairingCode = scene.Other.PairingCode!.ToLowerInvariant().Replace("-", " ");
        await ActAsync(scene, page => page.AcceptCloneRequestAsync(row));
        // After this PC accepts, the request waits for the target.
        Assert.Equal("pending_target_acceptance", Status(scene, row.Id));
        (await host.Http.PostAsync(new Uri(host.Address, $"stub/clone-requests/{row.Id}/target-accept"), null)).EnsureSuccessStatusCode();
        await RefreshedAsync(scene);

        await ActAsync(scene, page => page.PrepareCloneAsync(row));

        Assert.False(scene.Page.HasCloneMessage, scene.Page.CloneMessage);
        var stored = host.State.CloneRequests[row.Id];
        Assert.Equal("transfer_completed", stored.Request.Status);
        // The database part was requested, but the service records it as not_supported.
        Assert.Equal("not_supported", stored.Request.DatabaseTransferStatus);
        // The stored ciphertext matches the lowercase hex SHA-256 declared at transfer init and is
        // larger than the plaintext. No file is left behind in the data folder's Clones directory.
        Assert.Equal(stored.Transfer!.Init.CiphertextSha256, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stored.Ciphertext!)).ToLowerInvariant());
        Assert.True(stored.Ciphertext!.Length > 1_500_000);
        Assert.Empty(Directory.GetFiles(Path.Combine(scene.DataFolder, "Clones")));
    }

    [Fact]
    public async Task WrongPeerCodeIsRefusedWithoutAccepting()
    {
        await using var host = await StubHost.StartAsync();
        var scene = await SceneAsync(host);
        var row = await RequestAsync(scene);

        // A four-character code does not enable Accept. This PC's own code does enable it, but the
        // accept fails and the request stays pending_source_acceptance.
        row.PeerPairingCode = "ABCD";
        Assert.False(row.CanAccept);
        row.PeerPairingCode = scene.Controller.State.CloneState.LocalIdentity!.PairingCode!;
        await ActAsync(scene, page => page.AcceptCloneRequestAsync(row));

        Assert.Equal(AppStrings.CloneAcceptFailed, scene.Page.CloneMessage);
        Assert.Equal("pending_source_acceptance", Status(scene, row.Id));
    }

    [Fact]
    public async Task InterruptedUploadResumesFromTheReceivedCount()
    {
        await using var host = await StubHost.StartAsync();
        var scene = await SceneAsync(host);
        var row = await ReadyAsync(scene);
        // With FailChunkOnce set to 1, the first prepare ends with a prepare error, status
        // transfer_started and one stored chunk. The second prepare then completes the transfer.
        host.State.FailChunkOnce = 1;

        await ActAsync(scene, page => page.PrepareCloneAsync(row));
        Assert.Equal(AppStrings.ClonePrepareFailed, scene.Page.CloneMessage);
        Assert.Equal("transfer_started", Status(scene, row.Id));
        Assert.Single(host.State.CloneRequests[row.Id].Transfer!.Chunks);

        await ActAsync(scene, page => page.PrepareCloneAsync(row));
        Assert.Equal("transfer_completed", Status(scene, row.Id));
    }

    [Fact]
    public async Task MetadataThatDoesNotAddUpFailsTheTransfer()
    {
        await using var host = await StubHost.StartAsync();
        var scene = await SceneAsync(host);
        var row = await ReadyAsync(scene);
        // Makes the service misreport the next transfer metadata. The request ends failed, the
        // message says it does not add up, and Clones stays empty.
        host.State.MisreportNextMetadata = true;

        await ActAsync(scene, page => page.PrepareCloneAsync(row));

        Assert.Equal("failed", Status(scene, row.Id));
        Assert.Contains("does not add up", scene.Controller.State.CloneState.Message);
        Assert.Empty(Directory.GetFiles(Path.Combine(scene.DataFolder, "Clones")));
    }

    [Fact]
    public async Task RejectAndCancelEndTheirRequests()
    {
        await using var host = await StubHost.StartAsync();
        var scene = await SceneAsync(host);
        var rejected = await RequestAsync(scene);
        // One request is only posted and the other is brought to ready. Rejecting therefore covers
        // a request still waiting on this PC, and cancelling covers an accepted one, which can no
        // longer be prepared.
        var cancelled = await ReadyAsync(scene);

        await ActAsync(scene, page => page.RejectCloneRequestAsync(rejected));
        await ActAsync(scene, page => page.CancelCloneRequestAsync(cancelled));

        Assert.Equal("rejected", Status(scene, rejected.Id));
        Assert.Equal("cancelled", Status(scene, cancelled.Id));
        Assert.False(cancelled.CanPrepare);
    }
}
