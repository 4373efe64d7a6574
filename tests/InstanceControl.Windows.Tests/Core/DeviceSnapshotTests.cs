/*
 * Check how a discovery snapshot becomes the device record sent to the account service, and how
 * the service's echo of that record is judged. The Project helper fixes the device id, name,
 * platform and capture time, so each test varies only the snapshot, the capability list and, where
 * shown, the capture time. Without the capabilities the projection falls back to a flat request
 * with a fixed title. With them it carries real titles plus a snapshot block that has a
 * fingerprint.
 */
using InstanceControl.Windows.Core;

namespace InstanceControl.Windows.Tests.Core;

public sealed class DeviceSnapshotTests
{
    private const string DeviceId = "0f8fad5b-d9cb-469f-a165-70867728950e";
    private static readonly DevicePlatformMetadata Platform = new("Windows 11 Pro", "10.0.22631", "x64");
    private static readonly DateTimeOffset CapturedAt = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Passing these two capabilities selects the v1 wire mode in these tests, and an empty list
    /// selects flat compatibility mode.
    /// </summary>
    private static readonly string[] V1Capabilities = ["account_device_snapshot_v1", "account_device_title_semantics_v1"];

    private static DeviceProjection Project(AgentSnapshot snapshot, IReadOnlyCollection<string> capabilities, DateTimeOffset? capturedAt = null) =>
        DeviceSnapshotProjector.Project(snapshot, DeviceId, "Workstation", Platform, capabilities, capturedAt ?? CapturedAt);

    [Fact]
    public void FlatModeSendsFallbackTitlesAndNoSnapshotBlock()
    {
        // Instances go in as b then a, and the rows come out as a then b; one running and one
        // stopped instance still give a running summary.
        var projection = Project(TestData.Snapshot(TestData.Instance("b"), TestData.Instance("a", "stopped")), []);

        Assert.Equal(DeviceSnapshotWireMode.FlatCompatibility, projection.WireMode);
        Assert.IsNotType<BridgeSnapshotV1SessionRequest>(projection.Request);
        Assert.Equal(["a", "b"], projection.LegacyProjection.IdeInstances.Select(row => row.Id));
        Assert.All(projection.LegacyProjection.IdeInstances, row =>
        {
            Assert.Equal(DeviceSnapshotProjector.LegacyFallbackTitle, row.Title);
            Assert.Null(row.TitleSemantics);
        });
        Assert.Equal("running", projection.LegacyProjection.Status.Summary);
    }

    [Fact]
    public void SnapshotV1ModeCarriesTitlesAndTheSafeSnapshot()
    {
        var projection = Project(TestData.Snapshot(TestData.Instance("a")), V1Capabilities);

        var request = Assert.IsType<BridgeSnapshotV1SessionRequest>(projection.Request);
        Assert.Equal("Claims QA", Assert.Single(request.IdeInstances).Title);
        Assert.Equal(DeviceSnapshotProjector.TitleSemanticsValue, request.IdeInstances[0].TitleSemantics);
        Assert.Equal("windows", request.SnapshotV1.Platform);
        Assert.Equal(64, request.SnapshotV1.Fingerprint.Length);
        // The serialized request must pass the projector's own check for raw local data.
        Assert.False(DeviceSnapshotProjector.ContainsRawLocalData(System.Text.Json.JsonSerializer.Serialize(projection.Request)));
    }

    [Fact]
    public void FingerprintIgnoresOrderAndCaptureTimeButFollowsModeAndClone()
    {
        var first = Project(TestData.Snapshot(TestData.Instance("a"), TestData.Instance("b")), V1Capabilities);
        // Reversing the instance order and moving the capture time by five minutes must leave the
        // fingerprint unchanged, while flat mode and the clone flag each change it.
        var reordered = Project(TestData.Snapshot(TestData.Instance("b"), TestData.Instance("a")), V1Capabilities, CapturedAt.AddMinutes(5));
        var flat = Project(TestData.Snapshot(TestData.Instance("a"), TestData.Instance("b")), []);
        var clone = DeviceSnapshotProjector.Project(TestData.Snapshot(TestData.Instance("a"), TestData.Instance("b")), DeviceId, "Workstation", Platform, V1Capabilities, CapturedAt, cloneSourceAvailable: true);

        Assert.Equal(first.Fingerprint, reordered.Fingerprint);
        Assert.NotEqual(first.Fingerprint, flat.Fingerprint);
        Assert.NotEqual(first.Fingerprint, clone.Fingerprint);
    }

    [Theory]
    [InlineData("")]
    [InlineData("bad\u0007id")]
    public void InvalidInstanceIdThrows(string id) =>
        Assert.Throws<ArgumentException>(() => Project(TestData.Snapshot(TestData.Instance(id)), []));

    [Fact]
    public void PublishIsConfirmedOnlyByAFreshMatchingEcho()
    {
        var projection = Project(TestData.Snapshot(TestData.Instance("a")), V1Capabilities);
        var request = (BridgeSnapshotV1SessionRequest)projection.Request;
        var observedAt = CapturedAt.AddSeconds(10);
        // Echo builds the service's reply for this device: the device id in upper case, a session
        // copied from the sent request or from another one, and the given time as both last-seen
        // and received-at.
        AccountDevice Echo(DateTimeOffset receivedAt, BridgeSnapshotV1SessionRequest? body = null) => new()
        {
            Id = DeviceId.ToUpperInvariant(),
            DisplayName = "Workstation",
            Platform = "windows",
            LastSeenAt = receivedAt,
            Session = new DeviceSessionResponse
            {
                Active = (body ?? request).Active,
                DisplayName = (body ?? request).DisplayName,
                IdeInstances = (body ?? request).IdeInstances.ToList(),
                AllowedActionIds = [],
                Status = (body ?? request).Status,
                CapturedAt = (body ?? request).CapturedAt,
                ReceivedAt = receivedAt,
                SnapshotV1 = (body ?? request).SnapshotV1 with { Instances = (body ?? request).SnapshotV1.Instances.ToList() },
            },
        };

        // Traced cases: with a null third argument and an echo received at the observation time,
        // the publish is confirmed and that time is returned. When the third argument already
        // equals the echo's time, the echo is not fresh and the out value is default. An echo six
        // seconds after observation or 91 seconds before it fails, and so does an echo of a
        // session with a stopped instance even when the time fits. The upper-case id passing shows
        // that ids are compared without regard to case.
        Assert.True(DevicePublishResponseValidator.IsConfirmed(projection, Echo(observedAt), null, observedAt, out var receivedAt));
        Assert.Equal(observedAt, receivedAt);
        Assert.False(DevicePublishResponseValidator.IsConfirmed(projection, Echo(observedAt), observedAt, observedAt, out receivedAt));
        Assert.Equal(default, receivedAt);
        Assert.False(DevicePublishResponseValidator.IsConfirmed(projection, Echo(observedAt.AddSeconds(6)), null, observedAt, out _));
        Assert.False(DevicePublishResponseValidator.IsConfirmed(projection, Echo(observedAt.AddSeconds(-91)), null, observedAt, out _));
        var other = (BridgeSnapshotV1SessionRequest)Project(TestData.Snapshot(TestData.Instance("a", "stopped")), V1Capabilities).Request;
        Assert.False(DevicePublishResponseValidator.IsConfirmed(projection, Echo(observedAt, other), null, observedAt, out _));
    }
}
