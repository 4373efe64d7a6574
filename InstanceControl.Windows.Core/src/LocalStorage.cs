/*
 * Defines how the stores reach the disk: encryption for the current Windows user, plus whole-file
 * reads and atomic replacement, each with a Windows implementation. Protect and Unprotect must be
 * given the same entropy, because DPAPI refuses to unprotect data under different entropy.
 */
using System.Security.Cryptography;

namespace InstanceControl.Windows.Core;

/// <summary>Protects data for the current user (Windows DPAPI).</summary>
public interface IProtectedDataCryptor
{
    byte[] Protect(byte[] data, byte[] entropy);

    byte[] Unprotect(byte[] protectedData, byte[] entropy);
}

public interface IAtomicFileStore
{
    /// <summary>Returns null when the file does not exist; throws InvalidDataException when it is larger than maximumBytes.</summary>
    byte[]? ReadIfExists(string path, int maximumBytes);

    void WriteAtomically(string path, byte[] data);

    void DeleteIfExists(string path);
}

public interface ILocalBridgeStateStore
{
    LocalBridgeState Load();

    void Save(LocalBridgeState state);
}

/// <summary>DPAPI for the current user through System.Security.Cryptography.ProtectedData.</summary>
public sealed class DpapiProtectedDataCryptor : IProtectedDataCryptor
{
    public byte[] Protect(byte[] data, byte[] entropy) =>
        ProtectedData.Protect(data, entropy, DataProtectionScope.CurrentUser);

    public byte[] Unprotect(byte[] protectedData, byte[] entropy) =>
        ProtectedData.Unprotect(protectedData, entropy, DataProtectionScope.CurrentUser);
}

/// <summary>Writes a temporary file beside the target, then replaces the target with it.</summary>
public sealed class AtomicFileStore : IAtomicFileStore
{
    public byte[]? ReadIfExists(string path, int maximumBytes)
    {
        try
        {
            // FileShare.Read lets other readers in while this read runs but keeps writers out.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (stream.Length > maximumBytes)
                throw new InvalidDataException("The file is larger than allowed.");
            var data = new byte[stream.Length];
            stream.ReadExactly(data);
            return data;
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            // Only a missing file or folder reads as null; other IO errors propagate.
            return null;
        }
    }

    public void WriteAtomically(string path, byte[] data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Naming the temporary file beside the target keeps it on the same volume, so the move is
        // a rename. With CreateNew, a name that is somehow taken fails instead of being
        // overwritten.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(data);
                // Flushing to disk before the move means the target is only ever replaced by fully
                // written bytes.
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary name no longer exists, and File.Delete does
            // nothing for a missing file; after a failure it removes the partial file.
            File.Delete(temporary);
        }
    }

    /// <summary>
    /// A missing file is not an error for File.Delete.
    /// </summary>
    public void DeleteIfExists(string path) => File.Delete(path);
}
