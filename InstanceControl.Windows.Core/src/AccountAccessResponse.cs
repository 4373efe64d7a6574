/*
 * Wraps the account access status under the JSON key "access".
 */
using System.Text.Json.Serialization;

namespace InstanceControl.Windows.Core;

public sealed record AccountAccessResponse(
	[property: JsonPropertyName("access")] AccountAccessStatus Access);
