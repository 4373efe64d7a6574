/*
 * Records for a device's request-signing public key and for a signed proof attached to a request.
 */
using System.Text.Json.Serialization;

namespace InstanceControl.Windows.Core;

public sealed record AccountDeviceRequestPublicIdentity(
	string DeviceId,
	string RequestSigningPublicKey
);

public sealed record AccountDeviceRequestProof(
	string DeviceId,
	string Timestamp,
	string Nonce,
	string Signature
)
{
	/// <summary>
	/// Replaces the record's generated ToString, which would print every member, so no proof value
	/// appears in the text.
	/// </summary>
	public override string ToString()
		=> "AccountDeviceRequestProof { DeviceId = [redacted], Signature = [redacted] }";
}
