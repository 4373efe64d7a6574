/*
 * Keeps the signed-in session as DPAPI-protected JSON through the shared file store, and gives
 * this installation a persistent device id and a description of the machine. Load treats an
 * oversized, unprotectable or unparseable file as no session and deletes it. Save zeroes its
 * plaintext once it is protected.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace InstanceControl.Windows.Core;

/// <summary>The signed-in session, kept protected on disk so a restart can restore it.</summary>
public sealed class SavedSessionStore(string path, IProtectedDataCryptor cryptor, IAtomicFileStore files)
{
    private const int MaximumBytes = 64 * 1024;
    /// <summary>
    /// Hashing a fixed purpose string gives entropy specific to this file. A blob protected with
    /// other entropy fails to unprotect here and is cleared as corrupt.
    /// </summary>
    private static readonly byte[] PurposeEntropy = SHA256
        .HashData(Encoding.UTF8.GetBytes("InstanceControl.Windows.Bridge/session.v1"));

    public AuthSessionResponse? Load()
    {
        byte[]? payload = null;
        try
        {
            var protectedData = files.ReadIfExists(path, MaximumBytes);
            if (protectedData is null)
                return null;
            payload = cryptor.Unprotect(protectedData, PurposeEntropy);
            // A file that holds the JSON literal null deserializes to null and is returned as no
            // session without being cleared.
            return JsonSerializer.Deserialize<AuthSessionResponse>(payload);
        }
        catch (Exception exception) when (exception is InvalidDataException or CryptographicException or JsonException)
        {
            Clear();
            return null;
        }
        finally
        {
            if (payload is not null) CryptographicOperations.ZeroMemory(payload);
        }
    }

    public void Save(AuthSessionResponse session)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(session);
        try
        {
            files.WriteAtomically(path, cryptor.Protect(payload, PurposeEntropy));
        }
        finally
        {
            // The finally block wipes the plaintext JSON even when protecting or writing throws.
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    public void Clear() => files.DeleteIfExists(path);
}

/// <summary>This installation as a device of the account.</summary>
public static class DeviceIdentity
{
    /// <summary>A stable lower-case GUID for this installation, created once in its data folder.</summary>
    public static string LoadOrCreateDeviceId(string path, IAtomicFileStore files)
    {
        // A missing file gives null and fails the parse below, but a file over 64 bytes throws
        // InvalidDataException from ReadIfExists instead of being replaced.
        var existing = files.ReadIfExists(path, 64) is { } bytes ? Encoding.UTF8.GetString(bytes).Trim() : null;
        // Only the exact lower-case hyphenated form is kept. For example,
        // "3F2504E0-4F89-11D3-9A0C-0305E82C3301" parses but differs from its lower-case
        // ToString("D"), so a new id is written. The empty GUID is also replaced.
        if (Guid.TryParseExact(existing, "D", out var parsed) && parsed != Guid.Empty && existing == parsed.ToString("D"))
            return existing;
        var created = Guid.NewGuid().ToString("D");
        files.WriteAtomically(path, Encoding.UTF8.GetBytes(created));
        return created;
    }

    /// <summary>
    /// The platform name is "Windows" on Windows and the runtime's OS description elsewhere. The
    /// architecture is lower-cased, so X64 becomes "x64", and the last argument is an empty
    /// collection.
    /// </summary>
    public static BridgeDeviceState Describe(string deviceId, string applicationVersion) => new(
        deviceId,
        Environment.MachineName,
        "windows",
        "desktop",
        applicationVersion,
        new DevicePlatformMetadata(
            OperatingSystem.IsWindows() ? "Windows" : RuntimeInformation.OSDescription,
            Environment.OSVersion.Version.ToString(),
            RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant()),
        []);
}
