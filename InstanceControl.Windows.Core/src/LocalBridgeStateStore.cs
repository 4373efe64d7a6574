/*
 * Persists local bridge state (normalized scan roots, the last agent snapshot and an optional
 * fingerprint) as a protected file. Save takes a lock, checks limits, serializes a version-1
 * envelope to UTF-8 JSON, protects it with a fixed purpose entropy, and writes it atomically. Both
 * the plaintext and the protected buffers are zeroed afterwards. Corrupt deletes an unreadable
 * state file and falls back to empty state.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace InstanceControl.Windows.Core;

public sealed partial class LocalBridgeStateStore : ILocalBridgeStateStore
{
    /// <summary>
    /// 4 MiB, which is 4,194,304 bytes, is the limit on the serialized JSON before protection.
    /// </summary>
    public const int MaximumBytes = 4 * 1_048_576;
    /// <summary>
    /// Leaves 64 KiB of room for protection overhead, so the limit is 4,259,840 bytes.
    /// </summary>
    public const int MaximumProtectedBytes = MaximumBytes + 64 * 1024;
    public const int MaximumScanRoots = 32;
    public const int MaximumInstances = 256;

    /// <summary>
    /// Web defaults give camelCase and case-insensitive names, and null members such as a missing
    /// snapshot or fingerprint are left out of the file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
    /// <summary>
    /// The 32-byte SHA-256 of a fixed label is passed to every Protect call as entropy, which ties
    /// protected data to this state format.
    /// </summary>
    private static readonly byte[] PurposeEntropy = SHA256
        .HashData(Encoding.UTF8.GetBytes("InstanceControl.Windows.Bridge/state.v1"));

    private readonly string _path;
    private readonly IProtectedDataCryptor _cryptor;
    private readonly IAtomicFileStore _files;
    /// <summary>
    /// Serializes Load and Save on this instance, so a save cannot interleave with another save or
    /// a load.
    /// </summary>
    private readonly object _gate = new();

    public LocalBridgeStateStore(
        string path,
        IProtectedDataCryptor cryptor,
        IAtomicFileStore files)
    {
        _path = path;
        _cryptor = cryptor;
        _files = files;
    }

    public static string DefaultPath()
    {
        string localAppData = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localAppData, "InstanceControl", "Bridge", "state.v1.json");
    }

    public LocalBridgeState Load()
    {
        lock (_gate) return LoadLocked();
    }

    public void Save(LocalBridgeState state)
    {
        lock (_gate) SaveLocked(state);
    }

    /// <summary>
    /// Callers must hold _gate, so this should only be reached through Save.
    /// </summary>
    private void SaveLocked(LocalBridgeState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Normalizing merges nested and duplicate roots before the count is checked, and it throws
        // on any invalid root.
        IReadOnlyList<string> roots = ScanRootNormalizer.NormalizeSet(state.ScanRoots);
        // A null LastSnapshot makes the comparison false, so state without a snapshot passes this
        // check.
        if (roots.Count > MaximumScanRoots || state.LastSnapshot?.Instances.Count > MaximumInstances)
            throw new ArgumentException("Local bridge state exceeds its bounds.", nameof(state));

        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(
            new StateEnvelope(
                1,
                roots,
                state.LastSnapshot,
                NormalizeFingerprint(state.ServerVisibleFingerprint)),
            JsonOptions);
        try
        {
            if (payload.Length > MaximumBytes)
                throw new ArgumentException("Local bridge state exceeds its size limit.", nameof(state));
            byte[] protectedData = _cryptor.Protect(payload, PurposeEntropy);
            try
            {
                if (protectedData.Length > MaximumProtectedBytes)
                    throw new CryptographicException("The protected local bridge state is too large.");
                _files.WriteAtomically(_path, protectedData);
            }
            finally
            {
                // Runs whether the write succeeds or throws, so the protected copy never lingers
                // in memory.
                CryptographicOperations.ZeroMemory(protectedData);
            }
        }
        finally
        {
            // Zeroes the plaintext JSON on every path, including the size-limit exception.
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// Deletes the stored state but ignores I/O and access failures, so a load can still return
    /// empty state.
    /// </summary>
    private LocalBridgeState Corrupt()
    {
        try
        {
            _files.DeleteIfExists(_path);
        }
        catch (IOException)
        {
            // Do not retain or expose invalid persisted secrets, but never
            // disclose protected bytes, snapshots, roots, cipher errors, or paths.
        }
        catch (UnauthorizedAccessException)
        {
        }

        return LocalBridgeState.Empty;
    }

    private static string? NormalizeFingerprint(string? value)
    {
        return value is { Length: 64 } && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f')
            ? value
            : null;
    }

    private sealed record StateEnvelope(
        [property: JsonPropertyName("version")] int Version,
        [property: JsonPropertyName("scan_roots")] IReadOnlyList<string> ScanRoots,
        [property: JsonPropertyName("last_snapshot")] AgentSnapshot? LastSnapshot,
        [property: JsonPropertyName("server_visible_fingerprint")] string? ServerVisibleFingerprint);
}
