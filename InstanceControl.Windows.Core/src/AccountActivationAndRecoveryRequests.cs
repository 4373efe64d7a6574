/*
 * Two immutable request bodies carry an email, plus a password for the activation resend, and
 * serialize it to JSON under the lowercase keys "email" and "password"; both override ToString so
 * that logging an instance never prints those values.
 */
using System.Net.Http;
using System.Text.Json.Serialization;

namespace InstanceControl.Windows.Core;

public sealed class AccountActivationResendRequest(string email, string password)
{
    [JsonPropertyName("email")]
    public string Email { get; } = email;

    [JsonPropertyName("password")]
    public string Password { get; } = password;

    public override string ToString()
        => "AccountActivationResendRequest { Email = [redacted], Password = [redacted] }";
}

public sealed class AccountPasswordRecoveryRequest(string email)
{
    [JsonPropertyName("email")]
    public string Email { get; } = email;

    public override string ToString()
        => "AccountPasswordRecoveryRequest { Email = [redacted] }";
}
