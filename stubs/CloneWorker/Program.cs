// Stand-in for the clone worker, an outside program. It reads one JSON request line on standard
// input and answers with JSON lines on standard output. Its key pairs (X25519 for encryption,
// Ed25519 for signing) are made once and kept in the folder CLONE_WORKER_STUB_DATA names (default
// ./clone-worker). Its pairing code rule: the first 80 bits of
// SHA-256("<encryption fingerprint>:<signing fingerprint>") in the alphabet
// 0123456789ABCDEFGHJKMNPQRSTVWXYZ, grouped XXXX-XXXX-XXXX-XXXX.
// Requests:
//   {"command":"identity","device_id"?}                  -> {"type":"identity","identity":{…}}
//   {"command":"verify_peer","identity":{…}}             -> {"type":"verified","valid":true|false}
//   {"command":"prepare","request_id","source_device_id","target_device_id","instance_id",
//    "source_path","target_identity":{…},"output_folder"} -> {"type":"progress",…}… {"type":"prepared","clone":{…}}
// A failure answers {"type":"error","message":"…"}.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
const int ChunkSize = 1_048_576;

try
{
    var request = JsonNode.Parse(Console.In.ReadLine() ?? "{}")!;
    var keys = LoadKeys(Environment.GetEnvironmentVariable("CLONE_WORKER_STUB_DATA") ?? "clone-worker");
    switch ((string?)request["command"])
    {
        case "identity":
            Send(new JsonObject { ["type"] = "identity", ["identity"] = Identity(keys, (string?)request["device_id"]) });
            break;
        case "verify_peer":
            var peer = request["identity"]!;
            Send(new JsonObject { ["type"] = "verified", ["valid"] = (string?)peer["pairing_code"] == PairingCode((string)peer["encryption_fingerprint"]!, (string)peer["signing_fingerprint"]!) });
            break;
        case "prepare":
            Prepare(request, keys);
            break;
        default:
            throw new InvalidOperationException("Unknown command.");
    }
}
catch (Exception exception)
{
    Send(new JsonObject { ["type"] = "error", ["message"] = exception.Message });
    return 1;
}
return 0;

static void Send(JsonNode message)
{
    Console.Out.WriteLine(message.ToJsonString());
    Console.Out.Flush();
}

static (X25519PrivateKeyParameters Encryption, Ed25519PrivateKeyParameters Signing) LoadKeys(string folder)
{
    Directory.CreateDirectory(folder);
    var path = Path.Combine(folder, "keys.bin");
    if (!File.Exists(path))
    {
        var random = new SecureRandom();
        var fresh = new byte[64];
        new X25519PrivateKeyParameters(random).Encode(fresh, 0);
        new Ed25519PrivateKeyParameters(random).Encode(fresh, 32);
        File.WriteAllBytes(path, fresh);
    }
    var bytes = File.ReadAllBytes(path);
    return (new X25519PrivateKeyParameters(bytes, 0), new Ed25519PrivateKeyParameters(bytes, 32));
}

static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();

static string Sha256Hex(string value) => Hex(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

static string PairingCode(string encryptionFingerprint, string signingFingerprint)
{
    var digest = SHA256.HashData(Encoding.UTF8.GetBytes($"{encryptionFingerprint}:{signingFingerprint}"));
    var code = new StringBuilder();
    for (var index = 0; index < 16; index++)
    {
        var bit = index * 5;
        var value = ((digest[bit / 8] << 8 | digest[bit / 8 + 1]) >> (11 - bit % 8)) & 31;
        code.Append(Alphabet[value]);
        if (index is 3 or 7 or 11)
            code.Append('-');
    }
    return code.ToString();
}

static JsonObject Identity((X25519PrivateKeyParameters Encryption, Ed25519PrivateKeyParameters Signing) keys, string? deviceId)
{
    var encryptionKey = Convert.ToBase64String(keys.Encryption.GeneratePublicKey().GetEncoded());
    var signingKey = Hex(keys.Signing.GeneratePublicKey().GetEncoded());
    return new JsonObject
    {
        ["device_id"] = deviceId ?? new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(signingKey))[..16]).ToString("D"),
        ["encryption_public_key"] = encryptionKey,
        ["signing_public_key"] = signingKey,
        ["encryption_fingerprint"] = Sha256Hex(encryptionKey),
        ["signing_fingerprint"] = Sha256Hex(signingKey),
        ["pairing_code"] = PairingCode(Sha256Hex(encryptionKey), Sha256Hex(signingKey)),
    };
}

static void Progress(string phase, string message, int percent) => Send(new JsonObject
{
    ["type"] = "progress",
    ["progress"] = new JsonObject { ["phase"] = phase, ["message"] = message, ["percent"] = percent },
});

/// Archives the instance folder, encrypts it to the target's X25519 key (ephemeral X25519, HKDF-SHA256,
/// AES-256-GCM), signs a manifest with Ed25519 and writes the ciphertext file.
static void Prepare(JsonNode request, (X25519PrivateKeyParameters Encryption, Ed25519PrivateKeyParameters Signing) keys)
{
    var source = (string)request["source_path"]!;
    var target = request["target_identity"]!;
    if (!Directory.Exists(source))
        throw new DirectoryNotFoundException("The instance folder is not available.");

    Progress("archiving", "Archiving the instance", 10);
    var archive = new MemoryStream();
    ZipFile.CreateFromDirectory(source, archive, CompressionLevel.Optimal, includeBaseDirectory: false);
    var plaintext = archive.ToArray();

    Progress("encrypting", "Encrypting for the target device", 50);
    var targetKey = new X25519PublicKeyParameters(Convert.FromBase64String((string)target["encryption_public_key"]!), 0);
    var ephemeral = new X25519PrivateKeyParameters(new SecureRandom());
    var agreement = new X25519Agreement();
    agreement.Init(ephemeral);
    var shared = new byte[32];
    agreement.CalculateAgreement(targetKey, shared, 0);
    var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, info: Encoding.UTF8.GetBytes("instance-control-clone-v2"));
    var nonce = RandomNumberGenerator.GetBytes(12);
    var ciphertext = new byte[32 + 12 + 16 + plaintext.Length];
    ephemeral.GeneratePublicKey().Encode(ciphertext, 0);
    nonce.CopyTo(ciphertext, 32);
    using (var aes = new AesGcm(key, 16))
        aes.Encrypt(nonce, plaintext, ciphertext.AsSpan(60), ciphertext.AsSpan(44, 16));

    Progress("signing", "Signing the manifest", 80);
    var identity = Identity(keys, null);
    var manifest = new JsonObject
    {
        ["request_id"] = (string?)request["request_id"],
        ["source_device_id"] = (string?)request["source_device_id"],
        ["target_device_id"] = (string?)request["target_device_id"],
        ["instance_id"] = (string?)request["instance_id"],
        ["plaintext_sha256"] = Hex(SHA256.HashData(plaintext)),
        ["ciphertext_sha256"] = Hex(SHA256.HashData(ciphertext)),
        ["size_bytes"] = ciphertext.Length,
        ["created_at"] = DateTimeOffset.UtcNow.ToString("O"),
    };
    var signer = new Ed25519Signer();
    signer.Init(true, keys.Signing);
    var manifestBytes = Encoding.UTF8.GetBytes(manifest.ToJsonString());
    signer.BlockUpdate(manifestBytes, 0, manifestBytes.Length);

    var output = (string)request["output_folder"]!;
    Directory.CreateDirectory(output);
    var file = Path.Combine(output, $"{request["request_id"]}.clone");
    File.WriteAllBytes(file, ciphertext);
    Progress("ready", "The encrypted clone is ready", 100);
    Send(new JsonObject
    {
        ["type"] = "prepared",
        ["clone"] = new JsonObject
        {
            ["upload_id"] = Guid.NewGuid().ToString("D"),
            ["payload_version"] = "clone-v2",
            ["ciphertext_file_path"] = file,
            ["ciphertext_sha256"] = manifest["ciphertext_sha256"]!.DeepClone(),
            ["plaintext_sha256"] = manifest["plaintext_sha256"]!.DeepClone(),
            ["manifest"] = manifest,
            ["manifest_signature"] = Convert.ToBase64String(signer.GenerateSignature()),
            ["source_transfer_fingerprint"] = identity["signing_fingerprint"]!.DeepClone(),
            ["target_transfer_fingerprint"] = target["signing_fingerprint"]!.DeepClone(),
            ["size_bytes"] = ciphertext.Length,
            ["chunk_size_bytes"] = ChunkSize,
            ["database_transfer_status"] = "not_supported",
            ["database_transfer_message"] = "The stand-in worker copies files only.",
        },
    });
}
