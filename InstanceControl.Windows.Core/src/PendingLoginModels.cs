/*
 * Defines the JSON shapes for a pending account login. The server's response describes the login,
 * its status, its allowed methods and its expiry. Two request bodies each echo that login's id and
 * secret: one polls the login's status, and the other approves or denies it with a confirmation
 * code. The decision reply reports whether the request was accepted. Each type that carries the id
 * or secret replaces the generated record ToString with fixed placeholder text.
 */
using System.Text.Json.Serialization;

namespace InstanceControl.Windows.Core;

/// <summary>
/// AccountPendingLoginResponse.
/// </summary>
public sealed record AccountPendingLoginResponse(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("pending_login")] AccountPendingLogin PendingLogin);

/// <summary>
/// AccountPendingLogin.
/// </summary>
/// <remarks>
/// Secret material is intentionally redacted by the custom ToString
/// implementation.
/// </remarks>
public sealed record AccountPendingLogin
{
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    [JsonPropertyName("status")]
    public required string Status { get; init; }

    [JsonPropertyName("secret")]
    public string? Secret { get; init; }

    /// <summary>
    /// Not required, so an absent field leaves default(DateTimeOffset).
    /// </summary>
    [JsonPropertyName("expires_at")]
    public DateTimeOffset ExpiresAt { get; init; }

    /// <summary>
    /// Not required, so an absent field leaves 0.
    /// </summary>
    [JsonPropertyName("poll_after_seconds")]
    public int PollAfterSeconds { get; init; }

    /// <summary>
    /// As a required member, System.Text.Json rejects a body that lacks this field.
    /// </summary>
    [JsonPropertyName("available_methods")]
    public required IReadOnlyList<string> AvailableMethods { get; init; }

    [JsonPropertyName("fallback_delivery")]
    public AccountPendingLoginFallbackDelivery? FallbackDelivery { get; init; }

    /// <summary>
    /// Prints Id, Secret and ExpiresAt, with Id always redacted; Status, AvailableMethods and
    /// FallbackDelivery are omitted from the output.
    /// </summary>
    public override string ToString() =>
        $"AccountPendingLogin {{ Id = [redacted], Secret = {(Secret == null ? "null" : "[redacted]")}, ExpiresAt = {ExpiresAt:O} }}";
}

/// <summary>
/// AccountPendingLoginFallbackDelivery.
/// </summary>
public sealed record AccountPendingLoginFallbackDelivery(
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("telegram")] string Telegram);

/// <summary>
/// AccountPendingLoginStatusRequest.
/// </summary>
/// <remarks>
/// Secret material is intentionally redacted by the custom ToString
/// implementation.
/// </remarks>
public sealed record AccountPendingLoginStatusRequest
{
    /// <summary>
    /// The properties are get-only, so values enter only through this constructor.
    /// </summary>
    public AccountPendingLoginStatusRequest(
        string pendingLoginId,
        string pendingLoginSecret)
    {
        PendingLoginId = pendingLoginId;
        PendingLoginSecret = pendingLoginSecret;
    }

    [JsonPropertyName("pending_login_id")]
    public string PendingLoginId { get; }

    [JsonPropertyName("pending_login_secret")]
    public string PendingLoginSecret { get; }

    public override string ToString() =>
        "AccountPendingLoginStatusRequest { PendingLogin = [redacted] }";
}

/// <summary>
/// AccountPendingLoginEmailDecisionRequest.
/// </summary>
/// <remarks>
/// Secret material is intentionally redacted by the custom ToString
/// implementation.
/// </remarks>
public sealed record AccountPendingLoginEmailDecisionRequest
{
    public AccountPendingLoginEmailDecisionRequest(
        string pendingLoginId,
        string pendingLoginSecret,
        string confirmationCode,
        bool approve)
    {
        PendingLoginId = pendingLoginId;
        PendingLoginSecret = pendingLoginSecret;
        ConfirmationCode = confirmationCode;
        // The bool becomes the wire value, e.g. approve = false serializes "decision": "deny".
        Decision = approve ? "approve" : "deny";
    }

    [JsonPropertyName("pending_login_id")]
    public string PendingLoginId { get; }

    [JsonPropertyName("pending_login_secret")]
    public string PendingLoginSecret { get; }

    [JsonPropertyName("confirmation_code")]
    public string ConfirmationCode { get; }

    [JsonPropertyName("decision")]
    public string Decision { get; }

    /// <summary>
    /// Every field, including the harmless Decision, is hidden behind one placeholder.
    /// </summary>
    public override string ToString() =>
        "AccountPendingLoginEmailDecisionRequest { Credentials = [redacted] }";
}

/// <summary>
/// AccountPendingLoginDecisionResponse.
/// </summary>
public sealed record AccountPendingLoginDecisionResponse(
    [property: JsonPropertyName("accepted")] bool Accepted,
    [property: JsonPropertyName("status")] string Status);
