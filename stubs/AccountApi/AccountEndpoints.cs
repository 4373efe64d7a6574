// Stand-in for the account service: public legal documents, account access and legal review,
// account security (sessions, events, revocation), and the stand-in's own loopback endpoints.
using InstanceControl.Windows.Core;

namespace InstanceControl.Stubs.AccountApi;

public sealed record RevokeAllBody(bool IncludeCurrent);

public static class AccountEndpoints
{
    public static void Map(WebApplication app)
    {
        var state = app.State();
        var error = AuthEndpoints.Error;

        app.MapGet("/v1/legal/documents", (HttpContext context) =>
        {
            lock (state.Gate)
            {
                context.Response.Headers.ETag = state.DocumentsEntityTag;
                context.Response.Headers.CacheControl = "no-cache";
                return context.Request.Headers.IfNoneMatch.ToString() == state.DocumentsEntityTag
                    ? Results.StatusCode(304)
                    : Results.Ok(state.Documents);
            }
        });

        app.MapGet("/v1/account/access", (HttpContext context) =>
        {
            lock (state.Gate)
            {
                return AuthEndpoints.Authenticate(state, context) is { } session
                    ? Results.Ok(state.Access(session.Account))
                    : error(401, "unauthorized");
            }
        });

        app.MapPost("/v1/account/legal-review", (LegalBody body, HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (AuthEndpoints.Authenticate(state, context) is not { } session)
                    return error(401, "unauthorized");
                var account = session.Account;
                var terms = body.TermsVersion is not null;
                var privacy = body.PrivacyVersion is not null;
                if ((!terms && !privacy)
                    || (terms && (body.TermsAccepted != true || body.TermsVersion != state.Terms.Version || body.TermsBodySha256 != state.Terms.BodySha256))
                    || (privacy && (body.PrivacyAcknowledged != true || body.PrivacyVersion != state.Privacy.Version || body.PrivacyBodySha256 != state.Privacy.BodySha256)))
                    return error(409, "legal_documents_changed");
                if (terms)
                    (account.TermsVersion, account.TermsSha256) = (state.Terms.Version, state.Terms.BodySha256);
                if (privacy)
                    (account.PrivacyVersion, account.PrivacySha256) = (state.Privacy.Version, state.Privacy.BodySha256);
                return Results.Ok(state.Access(account));
            }
        });

        app.MapGet("/v1/account/sessions", (HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (AuthEndpoints.Authenticate(state, context) is not { } current)
                    return error(401, "unauthorized");
                return Results.Ok(new AccountSecuritySessionListResponse(state.Sessions
                    .Where(session => session.Account == current.Account)
                    .OrderByDescending(session => session.CreatedAt)
                    .Select(session => new AccountSecuritySession
                    {
                        Id = session.Id,
                        Current = session == current,
                        State = session.RevokedAt is not null ? "revoked" : "active",
                        DeviceId = session.Device.DeviceId,
                        Platform = session.Device.Platform,
                        AppVersion = session.Device.AppVersion,
                        DeviceKind = session.Device.DeviceKind,
                        CreatedAt = session.CreatedAt,
                        LastRefreshedAt = session.LastRefreshedAt,
                        AccessExpiresAt = session.AccessExpiresAt,
                        AbsoluteExpiresAt = session.CreatedAt.AddDays(30),
                        RevokedAt = session.RevokedAt,
                        IpPrefix = "127.0.0.0/8",
                        UserAgent = session.UserAgent,
                    })
                    .ToArray()));
            }
        });

        app.MapGet("/v1/account/security-events", (HttpContext context) =>
        {
            lock (state.Gate)
            {
                return AuthEndpoints.Authenticate(state, context) is { } session
                    ? Results.Ok(new AccountSecurityEventListResponse(state.EventsOf(session.Account)))
                    : error(401, "unauthorized");
            }
        });

        app.MapPost("/v1/account/sessions/{id}/revoke", (string id, HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (AuthEndpoints.Authenticate(state, context) is not { } current)
                    return error(401, "unauthorized");
                var target = state.Sessions.FirstOrDefault(session => session.Id == id && session.Account == current.Account && session.RevokedAt is null);
                if (target is null)
                    return error(404, "not_found");
                target.RevokedAt = DateTimeOffset.UtcNow;
                state.Record("session_revoked", "succeeded", current.Account, target);
                return Results.Ok(new AccountSecurityRevokeResponse(true, 1));
            }
        });

        app.MapPost("/v1/account/sessions/revoke-all", (RevokeAllBody body, HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (AuthEndpoints.Authenticate(state, context) is not { } current)
                    return error(401, "unauthorized");
                var targets = state.Sessions
                    .Where(session => session.Account == current.Account && session.RevokedAt is null && (body.IncludeCurrent || session != current))
                    .ToArray();
                foreach (var session in targets)
                    session.RevokedAt = DateTimeOffset.UtcNow;
                state.Record("sessions_revoked_all", "succeeded", current.Account, current);
                return Results.Ok(new AccountSecurityRevokeResponse(true, targets.Length));
            }
        });

        // The stand-in's own endpoints; the app binds to 127.0.0.1 only.
        app.MapGet("/stub/outbox", () => Results.Ok(state.Outbox));
        app.MapPost("/stub/legal/{kind}/publish", (string kind, string version) =>
        {
            try
            {
                state.Publish(kind, version);
                return Results.Ok(state.Documents);
            }
            catch (ArgumentException exception)
            {
                return Results.BadRequest(new { error = exception.Message });
            }
        });
    }
}
