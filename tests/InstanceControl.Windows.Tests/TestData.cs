/*
 * Build fixed, valid records for the tests: legal documents whose hash matches their body,
 * discovery instances and snapshots, and a transfer identity whose fingerprints are hashes of its
 * keys. XorCryptor lets the stores run without the platform's data protection, yet still refuses a
 * blob written with different entropy.
 */
using System.Security.Cryptography;
using System.Text;
using InstanceControl.Windows.Core;

namespace InstanceControl.Windows.Tests;

/// <summary>Builders shared by the tests.</summary>
internal static class TestData
{
    /// <summary>
    /// The hash is taken from the same body, so a failed construction comes from the body, version
    /// or path rather than a hash mismatch.
    /// </summary>
    public static AccountLegalDocumentMetadata Document(string title, string path, string version, string body = "Body text.\n") =>
        new(title, version, $"https://solnetia.com/instance-control/{path}/", AccountLegalDocumentMetadata.Sha256(body), body);

    public static AccountLegalDocumentsResponse Documents(string termsVersion = "t1", string privacyVersion = "p1") =>
        new(Document("Terms of Use", "terms", termsVersion), Document("Privacy Policy", "privacy", privacyVersion));

    /// <summary>
    /// The local path is built from the id, so every instance gets its own path.
    /// </summary>
    public static AgentInstance Instance(string id, string status = "running", string? name = "Claims QA") => new()
    {
        InstanceId = id,
        DisplayName = name,
        Product = "claimCenter",
        Kind = "server",
        Status = status,
        Port = 8080,
        SizeBytes = 1024,
        LocalPath = "C:\\Guidewire\\" + id,
    };

    public static AgentSnapshot Snapshot(params AgentInstance[] instances) => new(
        "1.0.0",
        new DateTimeOffset(2026, 12, 1, 12, 0, 0, TimeSpan.Zero),
        7,
        new string('a', 64),
        new AgentCapabilities(true, true),
        new AgentDiscovery("complete", "full", "measured", []),
        ["C:\\Guidewire"],
        instances);

    /// <summary>
    /// Lowercase hex of SHA-256 over the UTF-8 bytes, used for the identity's fingerprints.
    /// </summary>
    public static string Sha256Hex(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    public static WindowsTransferPublicIdentity Identity(string? pairingCode = "ABCD-EFGH-JKMN-PQRS")
    {
        const string encryptionKey = "bWxrZW0tcHVibGljLWtleS1mb3ItdGVzdHM";
        var signingKey = new string('1', 64);
        return new WindowsTransferPublicIdentity
        {
            DeviceId = "0f8fad5b-d9cb-469f-a165-70867728950e",
            EncryptionPublicKey = encryptionKey,
            SigningPublicKey = signingKey,
            EncryptionFingerprint = Sha256Hex(encryptionKey),
            SigningFingerprint = Sha256Hex(signingKey),
            PairingCode = pairingCode,
        };
    }
}

/// <summary>Reversible test cryptor that refuses a blob protected with other entropy.</summary>
internal sealed class XorCryptor : IProtectedDataCryptor
{
    /// <summary>
    /// The first byte stores entropy[0], and every data byte is XORed with 0x5A, so Unprotect can
    /// check that tag and then undo the XOR.
    /// </summary>
    public byte[] Protect(byte[] data, byte[] entropy) => [entropy[0], .. data.Select(value => (byte)(value ^ 0x5A))];

    /// <summary>
    /// Only the first entropy byte is compared, and an empty blob is refused as well.
    /// </summary>
    public byte[] Unprotect(byte[] protectedData, byte[] entropy) =>
        protectedData.Length > 0 && protectedData[0] == entropy[0]
            ? protectedData.Skip(1).Select(value => (byte)(value ^ 0x5A)).ToArray()
            : throw new CryptographicException("wrong entropy");
}
