/*
 * JSON contracts for the account security calls that list sessions, list security events and
 * revoke sessions, with snake_case wire names mapped to properties.
 */
using System.Text.Json.Serialization;

namespace InstanceControl.Windows.Core;

public sealed record AccountSecuritySessionListResponse(
	[property: JsonPropertyName("sessions")] IReadOnlyList<AccountSecuritySession> Sessions
);

/// <summary>
/// Members marked required must be present in the JSON, or System.Text.Json throws during
/// deserialization; the nullable members may be absent.
/// </summary>
public sealed record AccountSecurityEvent
{
	[JsonPropertyName("id")]
	public required string Id { get; init; }

	[JsonPropertyName("event_type")]
	public required string EventType { get; init; }

	[JsonPropertyName("outcome")]
	public required string Outcome { get; init; }

	[JsonPropertyName("risk")]
	public required string Risk { get; init; }

	[JsonPropertyName("device_id")]
	public string? DeviceId { get; init; }

	[JsonPropertyName("session_id")]
	public string? SessionId { get; init; }

	[JsonPropertyName("ip_prefix")]
	public string? IpPrefix { get; init; }

	/// <summary>
	/// A missing or null asn leaves this null rather than zero.
	/// </summary>
	[JsonPropertyName("asn")]
	public long? Asn { get; init; }

	[JsonPropertyName("country")]
	public string? Country { get; init; }

	[JsonPropertyName("user_agent")]
	public string? UserAgent { get; init; }

	/// <summary>
	/// Neither required nor nullable, so a payload without created_at gives default(DateTimeOffset)
	/// instead of an error.
	/// </summary>
	[JsonPropertyName("created_at")]
	public DateTimeOffset CreatedAt { get; init; }
}

public sealed record AccountSecurityEventListResponse(
	[property: JsonPropertyName("events")] IReadOnlyList<AccountSecurityEvent> Events
);

public sealed record AccountSecurityRevokeAllRequest(
	[property: JsonPropertyName("include_current")] bool IncludeCurrent
);

public sealed record AccountSecurityRevokeResponse(
	[property: JsonPropertyName("accepted")] bool Accepted,
	[property: JsonPropertyName("revoked_count")] int RevokedCount
);
