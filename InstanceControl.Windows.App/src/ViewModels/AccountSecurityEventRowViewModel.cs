/*
 * Wraps an AccountSecurityEvent for a list row. It turns the event's raw type, outcome and risk
 * codes into fixed English labels, joins country, ASN and IP prefix into one location line, and
 * formats the creation time in the local zone and culture. Every property is recomputed from the
 * wrapped event on each read. AccessibleDescription chains all of them into one comma-separated
 * string.
 */
using System.Globalization;
using InstanceControl.Windows.Core;

namespace InstanceControl.Windows.App.ViewModels;

public sealed class AccountSecurityEventRowViewModel(
    AccountSecurityEvent securityEvent)
{
    public AccountSecurityEvent SecurityEvent { get; } = securityEvent;
    public string Id => SecurityEvent.Id;

    /// <summary>
    /// Codes must match exactly, including case; a null or unlisted code falls to the generic label
    /// instead of throwing.
    /// </summary>
    public string Title => SecurityEvent.EventType switch
    {
        "login_password" => "Password sign-in",
        "login_passkey" => "Passkey sign-in",
        "login_step_up" => "Additional sign-in check",
        "login_denied" => "Sign-in denied",
        "session_refresh" => "Session refreshed",
        "session_revoked" => "Session revoked",
        "sessions_revoked_all" => "Sessions revoked",
        "device_enrolled" => "Device enrolled",
        "device_revoked" => "Device revoked",
        _ => "Account security event"
    };

    public string Outcome => SecurityEvent.Outcome switch
    {
        "succeeded" => "Succeeded",
        "failed" => "Failed",
        "pending" => "Pending",
        "denied" => "Denied",
        _ => "Unknown"
    };

    public string Risk => SecurityEvent.Risk switch
    {
        "normal" => "Normal risk",
        "elevated" => "Elevated risk",
        "high" => "High risk",
        _ => "Risk unavailable"
    };

    public string Context
    {
        get
        {
            // Parts keep the order country, ASN, prefix and skip blank ones; e.g. country "DE",
            // ASN 3320 and no prefix give "DE · AS3320".
            var context = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrWhiteSpace(SecurityEvent.Country))
            {
                context.Add(SecurityEvent.Country);
            }

            if (SecurityEvent.Asn is { } asn)
            {
                context.Add($"AS{asn}");
            }

            if (!string.IsNullOrWhiteSpace(SecurityEvent.IpPrefix))
            {
                context.Add(SecurityEvent.IpPrefix);
            }

            return context.Count == 0
                ? "Location unavailable"
                : string.Join(" · ", context);
        }
    }

    /// <summary>
    /// "g" is the culture's short date plus short time pattern.
    /// </summary>
    public string OccurredAt =>
        SecurityEvent.CreatedAt.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);

    public string AccessibleDescription =>
        $"{Title}, {Outcome}, {Risk}, {Context}, {OccurredAt}";
}
