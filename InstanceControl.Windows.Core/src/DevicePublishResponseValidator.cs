/*
 * Decides whether a server's device response confirms a just-published device projection.
 * IsConfirmed compares the echoed session with the legacy projection, then, in SnapshotV1 wire
 * mode, the full snapshot through SnapshotsMatch, then checks the receipt time. Only on success
 * does receivedAt carry the server's receipt time.
 */
using System;
using System.Linq;

namespace InstanceControl.Windows.Core;
public static class DevicePublishResponseValidator {
    public static bool IsConfirmed(DeviceProjection projection, AccountDevice response, DateTimeOffset? previousReceipt, DateTimeOffset observedAt, out DateTimeOffset receivedAt) {
        receivedAt = default;
        var request = projection.LegacyProjection; var session = response.Session;
        // Device ids match case-insensitively, and the session must echo no allowed actions.
        if (!response.Id.Equals(request.DeviceId, StringComparison.OrdinalIgnoreCase) || session is null || session.Active != request.Active || session.DisplayName != request.DisplayName ||
            !session.IdeInstances.SequenceEqual(request.IdeInstances) || session.AllowedActionIds.Count != 0 || session.Status != request.Status || session.CapturedAt != request.CapturedAt) return false;
        if (projection.WireMode == DeviceSnapshotWireMode.SnapshotV1) {
            if (projection.Request is not BridgeSnapshotV1SessionRequest snapshotRequest || session.SnapshotV1 is null || !SnapshotsMatch(snapshotRequest.SnapshotV1, session.SnapshotV1)) return false;
        }
        receivedAt = session.ReceivedAt;
        // Receipt may be at most 5 seconds after observation, at most 90 seconds before it, and
        // strictly later than any previous receipt; with observation at 12:00:00, 12:00:04 passes
        // but 11:58:29 fails.
        if (receivedAt <= observedAt.AddSeconds(5) && observedAt - receivedAt <= TimeSpan.FromSeconds(90) && (previousReceipt is not { } previous || receivedAt > previous)) return true;
        // Reset so a rejection never leaks a timestamp.
        receivedAt = default;
        return false;
    }
    /// <summary>
    /// Warning codes compare ordinally, and instances compare in order.
    /// </summary>
    private static bool SnapshotsMatch(ServerSafeSnapshotV1 expected, ServerSafeSnapshotV1 actual) => expected.SchemaVersion == actual.SchemaVersion && expected.DeviceId.Equals(actual.DeviceId, StringComparison.OrdinalIgnoreCase) && expected.Platform == actual.Platform && expected.OsName == actual.OsName && expected.OsVersion == actual.OsVersion && expected.Architecture == actual.Architecture && expected.GeneratedAt == actual.GeneratedAt && expected.AgentVersion == actual.AgentVersion && expected.SnapshotRevision == actual.SnapshotRevision && expected.Fingerprint == actual.Fingerprint && expected.Capabilities == actual.Capabilities && expected.Discovery.Coverage == actual.Discovery.Coverage && expected.Discovery.ProcessVisibility == actual.Discovery.ProcessVisibility && expected.Discovery.SizeState == actual.Discovery.SizeState && expected.Discovery.WarningCodes.SequenceEqual(actual.Discovery.WarningCodes, StringComparer.Ordinal) && expected.Instances.SequenceEqual(actual.Instances);
}
