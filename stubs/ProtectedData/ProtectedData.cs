// Stand-in for System.Security.Cryptography.ProtectedData (Windows DPAPI), compiled into Core only
// off Windows. It protects with AES-GCM under a random per-user key kept in a file of the user's
// local data folder; the optional entropy is bound as associated data.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine,
}

public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <summary>
    /// Unlike Windows DPAPI, which lets any user of the machine unprotect LocalMachine data, this
    /// stub ignores the scope and always uses the per-user key.
    /// </summary>
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        using var aes = new AesGcm(UserKey(), TagSize);
        var result = new byte[NonceSize + TagSize + userData.Length];
        var nonce = result.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        aes.Encrypt(nonce, userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize), optionalEntropy);
        return result;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The protected data is invalid.");
        using var aes = new AesGcm(UserKey(), TagSize);
        var plaintext = new byte[encryptedData.Length - NonceSize - TagSize];
        aes.Decrypt(
            encryptedData.AsSpan(0, NonceSize),
            encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize),
            plaintext,
            optionalEntropy);
        return plaintext;
    }

    private static byte[] UserKey()
    {
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "InstanceControl",
            "protected-data.key");
        if (File.Exists(path))
            return File.ReadAllBytes(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var key = RandomNumberGenerator.GetBytes(32);
        using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(stream.SafeFileHandle, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            stream.Write(key);
        }
        return key;
    }
}
