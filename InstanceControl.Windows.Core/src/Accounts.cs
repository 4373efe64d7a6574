/*
 * Defines the JSON records for a device's public transfer identity and for account device clone
 * requests, mapped to snake_case property names. The identity record checks its own fields and can
 * build itself from an AccountDevice, yielding null when transfer data is missing or invalid. The
 * clone request records, with their single and list wrappers, only carry data.
 */
using System.Text.Json.Serialization;

namespace InstanceControl.Windows.Core;

public sealed record WindowsTransferPublicIdentity
{
    [JsonPropertyName("device_id")]
    public required string DeviceId { get; init; }

    [JsonPropertyName("encryption_public_key")]
    public required string EncryptionPublicKey { get; init; }

    [JsonPropertyName("signing_public_key")]
    public required string SigningPublicKey { get; init; }

    [JsonPropertyName("encryption_fingerprint")]
    public required string EncryptionFingerprint { get; init; }

    [JsonPropertyName("signing_fingerprint")]
    public required string SigningFingerprint { get; init; }

    /// <summary>
    /// Left out of serialized JSON when null, which WithoutPairingCode relies on to drop the field.
    /// </summary>
    [JsonPropertyName("pairing_code")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PairingCode { get; init; }

    /// <summary>
    /// The device id must parse as a "D" GUID, be non-empty, and equal its own lowercase "D" form,
    /// so uppercase or braced ids fail. Each fingerprint must equal the SHA-256 of the UTF-8 bytes
    /// of the key text itself, not of decoded key bytes.
    /// </summary>
    public bool IsValid(bool requirePairingCode = false)
    {
        if (!Guid.TryParseExact(DeviceId, "D", out var parsedDeviceId)
            || parsedDeviceId == Guid.Empty
            || !DeviceId.Equals(
                parsedDeviceId.ToString("D").ToLowerInvariant(),
                StringComparison.Ordinal)
            || EncryptionPublicKey.Length is < 20 or > 256
            || EncryptionPublicKey.Any(char.IsWhiteSpace)
            || !IsLowercaseHex(SigningPublicKey, 64)
            || !IsLowercaseHex(EncryptionFingerprint, 64)
            || !IsLowercaseHex(SigningFingerprint, 64)
            || !EncryptionFingerprint.Equals(
                Sha256Hex(EncryptionPublicKey),
                StringComparison.Ordinal)
            || !SigningFingerprint.Equals(
                Sha256Hex(SigningPublicKey),
                StringComparison.Ordinal)
        )
        {
            return false;
        }

        // When a pairing code is not required, any PairingCode value passes, including a malformed
        // one.
        return !requirePairingCode || IsPairingCode(PairingCode);
    }

    public WindowsTransferPublicIdentity WithoutPairingCode()
    {
        // Copies the record with only the pairing code cleared, so serializing the copy omits
        // pairing_code.
        return this with { PairingCode = null };
    }

    public static WindowsTransferPublicIdentity? FromDevice(AccountDevice device)
    {
        // Only the device id is normalized, by trimming and lowercasing it; keys and fingerprints
        // are copied unchanged and must already be valid. No pairing code is set, and IsValid is
        // called without requiring one.
        ArgumentNullException.ThrowIfNull(device);
        if (
            device.TransferEncryptionPublicKey is null
            || device.TransferSigningPublicKey is null
            || device.TransferEncryptionFingerprint is null
            || device.TransferSigningFingerprint is null
        )
        {
            // A device with any transfer field unset has no usable identity.
            return null;
        }

        var identity = new WindowsTransferPublicIdentity
        {
            DeviceId = device.Id.Trim().ToLowerInvariant(),
            EncryptionPublicKey = device.TransferEncryptionPublicKey,
            SigningPublicKey = device.TransferSigningPublicKey,
            EncryptionFingerprint = device.TransferEncryptionFingerprint,
            SigningFingerprint = device.TransferSigningFingerprint,
        };
        return identity.IsValid() ? identity : null;
    }

    public static bool IsPairingCode(string? value)
    {
        // Expects four groups of four separated by hyphens, for example "ABCD-EFGH-JKMN-PQRS",
        // which is 19 characters.
        if (value is null || value.Length != 19)
        {
            return false;
        }

        // Indexes 4, 9 and 14 must be hyphens. Every other character must come from the
        // 32-character set of digits and uppercase letters without I, L, O and U, so lowercase
        // input fails.
        return value.Select((character, index) => (character, index))
            .All(item =>
                item.index is 4 or 9 or 14
                    ? item.character == '-'
                    : "0123456789ABCDEFGHJKMNPQRSTVWXYZ".Contains(item.character)
            );
    }

    private static bool IsLowercaseHex(string value, int length)
    {
        // Length must match exactly, and uppercase hex digits are rejected.
        return value.Length == length
            && value.All(
                character =>
                    character is >= '0' and <= '9' or >= 'a' and <= 'f'
            );
    }

    private static string Sha256Hex(string value)
    {
        // Convert.ToHexString returns uppercase, so the result is lowercased to compare ordinally
        // with the lowercase-only fingerprints.
        return Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value))
            )
            .ToLowerInvariant();
    }
}

/// <summary>
/// Status and timestamps stay unparsed strings. When deserializing with System.Text.Json, the
/// required members must be present, while missing bools default to false.
/// </summary>
public sealed record AccountDeviceCloneRequest
{
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    [JsonPropertyName("source_device_id")]
    public required string SourceDeviceId { get; init; }

    [JsonPropertyName("target_device_id")]
    public required string TargetDeviceId { get; init; }

    [JsonPropertyName("requested_by_device_id")]
    public required string RequestedByDeviceId { get; init; }

    [JsonPropertyName("source_ide_instance_id")]
    public required string SourceIdeInstanceId { get; init; }

    [JsonPropertyName("source_ide_title")]
    public string? SourceIdeTitle { get; init; }

    [JsonPropertyName("source_ide_product")]
    public string? SourceIdeProduct { get; init; }

    [JsonPropertyName("source_ide_application_name")]
    public string? SourceIdeApplicationName { get; init; }

    [JsonPropertyName("status")]
    public required string Status { get; init; }

    [JsonPropertyName("transfer_payload_ready")]
    public bool TransferPayloadReady { get; init; }

    [JsonPropertyName("database_transfer_requested")]
    public bool DatabaseTransferRequested { get; init; }

    [JsonPropertyName("database_transfer_status")]
    public required string DatabaseTransferStatus { get; init; }

    [JsonPropertyName("source_accepted_at")]
    public string? SourceAcceptedAt { get; init; }

    [JsonPropertyName("target_accepted_at")]
    public string? TargetAcceptedAt { get; init; }

    [JsonPropertyName("created_at")]
    public required string CreatedAt { get; init; }

    [JsonPropertyName("updated_at")]
    public required string UpdatedAt { get; init; }

    [JsonPropertyName("expires_at")]
    public required string ExpiresAt { get; init; }
}

/// <summary>
/// Matches a response body shaped like {"clone_request": {...}}.
/// </summary>
public sealed record AccountDeviceCloneRequestEnvelope(
    [property: JsonPropertyName("clone_request")] AccountDeviceCloneRequest CloneRequest
);

/// <summary>
/// Matches a response body shaped like {"clone_requests": [...]}.
/// </summary>
public sealed record AccountDeviceCloneRequestListResponse(
    [property: JsonPropertyName("clone_requests")] IReadOnlyList<AccountDeviceCloneRequest> CloneRequests
);
