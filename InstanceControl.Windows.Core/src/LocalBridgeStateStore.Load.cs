/*
 * Reads the protected state file back into a LocalBridgeState. The raw bytes are read under a size
 * cap, unprotected with the store's purpose entropy, parsed as a StateEnvelope and checked before
 * use. Both byte buffers are zeroed whatever the outcome.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace InstanceControl.Windows.Core;

public sealed partial class LocalBridgeStateStore
{
    /// <summary>
    /// A missing file reads as empty; a file that is too large, does not unprotect or parse, is not
    /// version 1, or breaks the bounds that Save enforces is deleted through Corrupt().
    /// </summary>
    private LocalBridgeState LoadLocked()
    {
        // Both buffers are declared outside the try so the finally block can zero whichever was
        // filled, even when a later step throws or returns early.
        byte[]? protectedData = null;
        byte[]? payload = null;
        try
        {
            protectedData = _files.ReadIfExists(_path, MaximumProtectedBytes);
            if (protectedData is null)
                return LocalBridgeState.Empty;
            payload = _cryptor.Unprotect(protectedData, PurposeEntropy);
            // MaximumProtectedBytes bounds the protected bytes read from disk, so the plaintext
            // gets its own check against MaximumBytes once it exists.
            if (payload.Length > MaximumBytes)
                return Corrupt();
            var envelope = JsonSerializer.Deserialize<StateEnvelope>(payload, JsonOptions);
            // The stored roots must already be in the set and order that
            // ScanRootNormalizer.NormalizeSet gives, and the fingerprint must come back unchanged
            // from NormalizeFingerprint, so such data is rejected, not repaired. A null
            // LastSnapshot passes, but a present one needs a non-null instance list.
            if (envelope is not { Version: 1, ScanRoots: not null }
                || !ScanRootNormalizer.NormalizeSet(envelope.ScanRoots).SequenceEqual(envelope.ScanRoots, StringComparer.Ordinal)
                || envelope.LastSnapshot is { Instances: null or { Count: > MaximumInstances } }
                || NormalizeFingerprint(envelope.ServerVisibleFingerprint) != envelope.ServerVisibleFingerprint)
                return Corrupt();
            return new LocalBridgeState(envelope.ScanRoots, envelope.LastSnapshot, envelope.ServerVisibleFingerprint);
        }
        catch (Exception exception) when (exception is InvalidDataException or CryptographicException or JsonException or ArgumentException or NotSupportedException)
        {
            // Only these exception types delete the file; other IO failures, such as access
            // denied, reach the caller and leave the file in place.
            return Corrupt();
        }
        finally
        {
            if (protectedData is not null) CryptographicOperations.ZeroMemory(protectedData);
            if (payload is not null) CryptographicOperations.ZeroMemory(payload);
        }
    }
}
