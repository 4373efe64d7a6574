/*
 * Turns one account session into the labels a session row shows: a device title, a state word, the
 * sign-in time, joined platform and location details, an accessible description, and whether the
 * row may be revoked.
 */
using System.Globalization;
using InstanceControl.Windows.Core;

namespace InstanceControl.Windows.App.ViewModels;

/// <summary>
/// Wraps one account session and turns it into display text; every property is recomputed from the
/// session on each read.
/// </summary>
public sealed class AccountSecuritySessionRowViewModel(
    AccountSecuritySession session)
{
    public AccountSecuritySession Session { get; } = session;
    public string Id => Session.Id;

    /// <summary>
    /// The current session reads "This device" whatever its platform. A platform string not listed
    /// falls to "Other device".
    /// </summary>
    public string Title => Session.Current
        ? "This device"
        : Session.Platform switch
        {
            "windows" => "Windows device",
            "macos" => "Mac device",
            "web" => "Browser",
            _ => "Other device"
        };

    /// <summary>
    /// Matches the state string and the current flag together, so an active current session gives
    /// "Current session". Any state not listed gives "Unknown".
    /// </summary>
    public string State => (Session.State, Session.Current) switch
    {
        ("active", true) => "Current session",
        ("active", false) => "Active",
        ("revoked", _) => "Revoked",
        ("expired", _) => "Expired",
        _ => "Unknown"
    };

    /// <summary>
    /// "g" is the short date plus short time of the user's culture, applied after converting to
    /// local time.
    /// </summary>
    public string Created =>
        $"Signed in {Session.CreatedAt.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)}";

    /// <summary>
    /// Blank or null parts are dropped before joining, e.g. "windows", null, "1.2" gives "windows ·
    /// 1.2". When every part is blank the result is empty, which HasPlatformAndVersion reads as
    /// false.
    /// </summary>
    public string PlatformAndVersion => string.Join(
        " · ",
        new[] { Session.Platform, Session.DeviceKind, Session.AppVersion }.Where(value => !string.IsNullOrWhiteSpace(value)));

    public bool HasPlatformAndVersion => PlatformAndVersion.Length > 0;

    /// <summary>
    /// An ASN that is present is prefixed with "AS", e.g. 64500 gives "AS64500". A blank country or
    /// prefix is skipped.
    /// </summary>
    public string Location => string.Join(
        " · ",
        new[] { Session.Country, Session.Asn is { } asn ? $"AS{asn}" : null, Session.IpPrefix }.Where(value => !string.IsNullOrWhiteSpace(value)));

    public bool HasLocation => Location.Length > 0;

    /// <summary>Only a session that is still active can be revoked.</summary>
    public bool CanRevoke => Session.State == "active" && Session.RevokedAt is null;

    /// <summary>
    /// Built from the other labels, e.g. "Revoke Browser, Active, Signed in …".
    /// </summary>
    public string AccessibleDescription => $"Revoke {Title}, {State}, {Created}";
}
