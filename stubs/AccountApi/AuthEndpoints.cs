// Stand-in for the account service: sign-in, refresh, sign-out, registration with activation,
// activation resend, password recovery and sign-in approval (step-up).
using System.Security.Cryptography;
using InstanceControl.Windows.Core;
using Microsoft.AspNetCore.Http.HttpResults;

namespace InstanceControl.Stubs.AccountApi;

public sealed record DeviceBody(string DeviceId, string? Platform, string? DeviceKind, string? AppVersion, string? DisplayName)
{
    public StubDeviceInfo Info => new(DeviceId, Platform, DeviceKind, AppVersion, DisplayName);
}

public sealed record LoginBody(string Email, string Password, DeviceBody Device);

public sealed record RefreshBody(string RefreshToken);

public sealed record LegalBody(string? TermsVersion, string? TermsBodySha256, bool? TermsAccepted, string? PrivacyVersion, string? PrivacyBodySha256, bool? PrivacyAcknowledged);

public sealed record RegisterBody(string Email, string Password, LegalBody LegalAcknowledgement, DeviceBody Device);

public sealed record ContinuationBody(string RegistrationId, string RegistrationSecret);

public sealed record EmailBody(string Email, string? Password);

public sealed record PendingBody(string PendingLoginId, string PendingLoginSecret, string? ConfirmationCode, string? Decision);

public static class AuthEndpoints
{
    public static IResult Error(int status, string code) =>
        Results.Json(new { error = code }, statusCode: status);

    public static void Map(WebApplication app)
    {
        var state = app.State();

        app.MapPost("/v1/auth/login", (LoginBody body, HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (!state.Accounts.TryGetValue(body.Email, out var account))
                    return Error(401, "invalid_credentials");
                if (account.FailedAttempts >= 5)
                    return Error(429, "rate_limited");
                if (account.Password != body.Password)
                {
                    account.FailedAttempts++;
                    state.Record("login_password", "failed", account, deviceId: body.Device.DeviceId);
                    return Error(401, "invalid_credentials");
                }
                account.FailedAttempts = 0;
                if (!account.Activated)
                    return Error(403, "email_verification_required");
                if (account.KnownDevices.Count == 0 || account.KnownDevices.Contains(body.Device.DeviceId))
                    return Results.Ok(state.Rotate(state.CreateSession(account, body.Device.Info, UserAgent(context), "login_password")));

                var pending = new StubPendingLogin
                {
                    Id = Guid.NewGuid().ToString("D"),
                    Secret = StubState.NewToken(),
                    Code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6"),
                    Account = account,
                    Device = body.Device.Info,
                    ExpiresAt = DateTimeOffset.UtcNow + state.Options.PendingLoginLifetime,
                };
                state.PendingLogins[pending.Id] = pending;
                state.Record("login_step_up", "pending", account, deviceId: body.Device.DeviceId);
                state.Send(new OutboxMail(account.Email, "Approve sign-in", $"A new device asks to sign in. Confirmation code: {pending.Code}", Code: pending.Code));
                return Results.Json(PendingResponse(pending, state), statusCode: 202);
            }
        });

        app.MapPost("/v1/auth/refresh", (RefreshBody body) =>
        {
            lock (state.Gate)
            {
                var session = state.Sessions.FirstOrDefault(item => item.RevokedAt is null && item.RefreshToken == body.RefreshToken);
                if (session is null)
                    return Error(401, "invalid_refresh_token");
                session.LastRefreshedAt = DateTimeOffset.UtcNow;
                state.Record("session_refresh", "succeeded", session.Account, session);
                return Results.Ok(state.Rotate(session));
            }
        });

        app.MapPost("/v1/auth/logout", (HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (Authenticate(state, context) is not { } session)
                    return Error(401, "unauthorized");
                session.RevokedAt = DateTimeOffset.UtcNow;
                state.Record("session_revoked", "succeeded", session.Account, session);
                return Results.NoContent();
            }
        });

        app.MapPost("/v1/auth/register", (RegisterBody body, HttpContext context) =>
        {
            lock (state.Gate)
            {
                var legal = body.LegalAcknowledgement;
                if (legal.TermsAccepted != true || legal.PrivacyAcknowledged != true
                    || legal.TermsVersion != state.Terms.Version || legal.TermsBodySha256 != state.Terms.BodySha256
                    || legal.PrivacyVersion != state.Privacy.Version || legal.PrivacyBodySha256 != state.Privacy.BodySha256)
                    return Error(409, "legal_documents_changed");
                if (body.Password.Length is < 15 or > 256 || !body.Email.Contains('@'))
                    return Error(400, "registration_failed");

                StubAccount? account = null;
                if (!state.Accounts.ContainsKey(body.Email))
                {
                    account = new StubAccount(body.Email.ToLowerInvariant(), body.Password);
                    state.AcceptCurrentDocuments(account);
                    state.Accounts[account.Email] = account;
                    SendActivation(state, account, context);
                }
                // An existing email gets the same answer, and its continuation ends in sign-in.
                var registration = new StubRegistration
                {
                    Id = Guid.NewGuid().ToString("D"),
                    Secret = StubState.NewToken(),
                    Account = account,
                    Device = body.Device.Info,
                    ExpiresAt = DateTimeOffset.UtcNow.AddHours(1),
                };
                state.Registrations[registration.Id] = registration;
                return Results.Json(new
                {
                    registration_id = registration.Id,
                    registration_secret = registration.Secret,
                    poll_after_seconds = state.Options.PollAfterSeconds,
                    expires_at = registration.ExpiresAt,
                }, statusCode: 202);
            }
        });

        app.MapPost("/v1/auth/register/continuation", (ContinuationBody body, HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (!state.Registrations.TryGetValue(body.RegistrationId, out var registration)
                    || registration.Secret != body.RegistrationSecret
                    || registration.Consumed || registration.Account is null
                    || registration.ExpiresAt <= DateTimeOffset.UtcNow)
                    return Results.Ok(new { status = "sign_in_required" });
                if (!registration.Account.Activated)
                    return Results.Ok(new { status = "pending", poll_after_seconds = state.Options.PollAfterSeconds });
                registration.Consumed = true;
                var session = state.CreateSession(registration.Account, registration.Device, UserAgent(context), "login_password");
                return Results.Ok(new { status = "authenticated", session = state.Rotate(session) });
            }
        });

        app.MapGet("/v1/auth/activate", (string token) =>
        {
            lock (state.Gate)
            {
                if (!state.ActivationTokens.Remove(token, out var account))
                    return Results.Text("This activation link is not valid.\n", statusCode: 404);
                account.Activated = true;
                return Results.Text("Your account is activated. You can return to the app.\n");
            }
        });

        app.MapPost("/v1/auth/activation/resend", (EmailBody body, HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (state.Accounts.TryGetValue(body.Email, out var account) && account.Password == body.Password && !account.Activated)
                    SendActivation(state, account, context);
                return Results.Json(new { accepted = true }, statusCode: 202);
            }
        });

        app.MapPost("/v1/auth/password-recovery", (EmailBody body, HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (state.Accounts.TryGetValue(body.Email, out var account))
                {
                    if (++account.RecoveryRequests > 5)
                        return Error(429, "rate_limited");
                    var link = $"{context.Request.Scheme}://{context.Request.Host}/v1/auth/reset-password?token={StubState.NewToken()}";
                    state.Send(new OutboxMail(account.Email, "Recover your password", $"Open {link} to choose a new password.", Link: link));
                }
                return Results.Json(new { accepted = true, message = StubState.RecoveryMessage }, statusCode: 202);
            }
        });

        app.MapPost("/v1/auth/pending-login/status", (PendingBody body, HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (FindPending(state, body) is not { } pending)
                    return Error(404, "not_found");
                switch (pending.Status)
                {
                    case "approved":
                        pending.Status = "consumed";
                        return Results.Ok(state.Rotate(state.CreateSession(pending.Account, pending.Device, UserAgent(context), "login_step_up")));
                    case "pending":
                        return Results.Json(PendingResponse(pending, state), statusCode: 202);
                    case "denied":
                        return Error(403, "denied");
                    default:
                        return Error(410, "expired");
                }
            }
        });

        app.MapPost("/v1/auth/pending-login/email-decision", (PendingBody body, HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (FindPending(state, body) is not { Status: "pending" } pending)
                    return Error(410, "expired");
                if (body.ConfirmationCode != pending.Code)
                    return Error(422, "invalid_code");
                if (body.Decision != "approve")
                {
                    pending.Status = "denied";
                    state.Record("login_denied", "denied", pending.Account, deviceId: pending.Device.DeviceId);
                    return Results.Ok(new AccountPendingLoginDecisionResponse(true, "denied"));
                }
                pending.Status = "consumed";
                return Results.Ok(state.Rotate(state.CreateSession(pending.Account, pending.Device, UserAgent(context), "login_step_up")));
            }
        });

        app.MapPost("/v1/auth/pending-login/cancel", (PendingBody body) =>
        {
            lock (state.Gate)
            {
                if (FindPending(state, body) is { Status: "pending" } pending)
                    pending.Status = "cancelled";
                return Results.NoContent();
            }
        });

        // Approval from a device that is already signed in to the account.
        app.MapGet("/v1/auth/pending-logins", (HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (Authenticate(state, context) is not { } session)
                    return Error(401, "unauthorized");
                return Results.Ok(new
                {
                    pending_logins = state.PendingLogins.Values
                        .Where(item => item.Account == session.Account && item.Status == "pending" && item.ExpiresAt > DateTimeOffset.UtcNow)
                        .Select(item => new { id = item.Id, device_id = item.Device.DeviceId, display_name = item.Device.DisplayName, expires_at = item.ExpiresAt }),
                });
            }
        });

        app.MapPost("/v1/auth/pending-logins/{id}/{decision}", (string id, string decision, HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (Authenticate(state, context) is not { } session)
                    return Error(401, "unauthorized");
                if (!state.PendingLogins.TryGetValue(id, out var pending) || pending.Account != session.Account
                    || pending.Status != "pending" || pending.ExpiresAt <= DateTimeOffset.UtcNow || decision is not ("approve" or "deny"))
                    return Error(404, "not_found");
                pending.Status = decision == "approve" ? "approved" : "denied";
                return Results.Ok(new AccountPendingLoginDecisionResponse(true, pending.Status));
            }
        });
    }

    public static StubSession? Authenticate(StubState state, HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? state.SessionByAccessToken(header[7..]) : null;
    }

    private static string? UserAgent(HttpContext context) => context.Request.Headers.UserAgent.ToString() is { Length: > 0 } agent ? agent : null;

    private static StubPendingLogin? FindPending(StubState state, PendingBody body)
    {
        if (!state.PendingLogins.TryGetValue(body.PendingLoginId, out var pending) || pending.Secret != body.PendingLoginSecret)
            return null;
        if (pending.Status == "pending" && pending.ExpiresAt <= DateTimeOffset.UtcNow)
            pending.Status = "expired";
        return pending;
    }

    private static AccountPendingLoginResponse PendingResponse(StubPendingLogin pending, StubState state) => new("pending_approval", new AccountPendingLogin
    {
        Id = pending.Id,
        Status = pending.Status,
        Secret = pending.Secret,
        ExpiresAt = pending.ExpiresAt,
        PollAfterSeconds = state.Options.PollAfterSeconds,
        AvailableMethods = ["trusted_device", "email"],
        FallbackDelivery = new AccountPendingLoginFallbackDelivery("sent", "unavailable"),
    });

    private static void SendActivation(StubState state, StubAccount account, HttpContext context)
    {
        var token = StubState.NewToken();
        state.ActivationTokens[token] = account;
        var link = $"{context.Request.Scheme}://{context.Request.Host}/v1/auth/activate?token={token}";
        state.Send(new OutboxMail(account.Email, "Activate your account", $"Open {link} to activate your account.", Link: link));
    }
}
