/*
 * Sends every account-service request through one HttpClient and turns the replies into typed
 * records or AccountApiException. Public methods build a path and a body, then go through GetAsync
 * or PostAsync to SendAsync. SendAsync attaches the JSON body, the bearer token from AccessToken
 * and an optional If-None-Match header, and maps every non-success status except 304 through
 * FailureAsync. ReadAsync and Convert deserialize with the same snake_case options the bodies are
 * written with. Sign-in style calls split on status code or body shape into a session or a pending
 * result.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace InstanceControl.Windows.Core;

/// <summary>Answer to a password recovery request.</summary>
public sealed record AccountPasswordRecoveryResponse(
    [property: JsonPropertyName("accepted")] bool Accepted,
    [property: JsonPropertyName("message")] string Message);

/// <summary>A registration that waits for its activation link, polled for automatic sign-in.</summary>
public sealed record AccountRegistrationHandle(
    [property: JsonPropertyName("registration_id")] string RegistrationId,
    [property: JsonPropertyName("registration_secret")] string RegistrationSecret,
    [property: JsonPropertyName("poll_after_seconds")] int PollAfterSeconds,
    [property: JsonPropertyName("expires_at")] DateTimeOffset? ExpiresAt);

/// <summary>
/// The one HTTP client of the account service. HTTP and network failures become
/// <see cref="AccountApiException"/> with an <see cref="AccountApiErrorKind"/>.
/// </summary>
public sealed partial class AccountApiClient : IDisposable
{
    /// <summary>The setting that names the service's address.</summary>
    public const string BaseAddressVariable = "INSTANCE_CONTROL_ACCOUNT_API_URL";
    /// <summary>
    /// Used by BaseAddressFromEnvironment when the setting is missing or blank.
    /// </summary>
    public const string DefaultBaseAddress = "https://solnetia.com/instance-control/api/";

    /// <summary>
    /// Shared by requests and replies. SnakeCaseLower turns a member like RegistrationSecret into
    /// registration_secret, and null members are left out of request bodies instead of being sent
    /// as null. Explicit JsonPropertyName attributes on records still take precedence over the
    /// policy.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly HttpClient _http;

    public AccountApiClient(Uri baseAddress)
    {
        // When the 20-second timeout fires it surfaces as a TaskCanceledException while the
        // caller's token is not cancelled, so SendAsync reports it as a Transport failure.
        _http = new HttpClient { BaseAddress = baseAddress, Timeout = TimeSpan.FromSeconds(20) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("InstanceControl.Windows/1.0");
    }

    public static Uri BaseAddressFromEnvironment()
    {
        var value = Environment.GetEnvironmentVariable(BaseAddressVariable);
        var address = string.IsNullOrWhiteSpace(value) ? DefaultBaseAddress : value.Trim();
        // The trailing slash matters because relative paths such as v1/auth/login resolve against
        // the base by replacing its last segment; a base ending in /api without the slash would
        // lose api.
        return new Uri(address.EndsWith('/') ? address : address + "/");
    }

    /// <summary>The bearer token sent with account calls; null when signed out.</summary>
    public string? AccessToken { get; set; }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// This is a conditional fetch: the held tag goes out as If-None-Match, and SendAsync passes a
    /// 304 through as if it were a success.
    /// </summary>
    public async Task<AccountLegalDocumentsFetchResult> GetLegalDocumentsAsync(string? entityTag, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Get, "v1/legal/documents", null, cancellationToken, entityTag);
        // A 304 is taken as unchanged only when a tag was sent, and the result then carries that
        // same tag back.
        if (response.StatusCode == HttpStatusCode.NotModified && entityTag is not null)
            return AccountLegalDocumentsFetchResult.NotModified(entityTag);
        var documents = await ReadAsync<AccountLegalDocumentsResponse>(response, cancellationToken);
        // The tag is kept in its header form, with quotes and any W/ prefix, so it can be sent
        // back unchanged as If-None-Match on the next fetch.
        var tag = response.Headers.ETag?.ToString()
            ?? throw new AccountApiException(AccountApiErrorKind.InvalidResponse, "The legal documents came without an entity tag.");
        return AccountLegalDocumentsFetchResult.Modified(documents, tag);
    }

    public async Task<AccountLoginResult> SignInAsync(string email, string password, BridgeDeviceState device, CancellationToken cancellationToken)
    {
        // The device summary from DeviceBody goes with the credentials. ReadLoginAsync then tells
        // a finished sign-in from one that waits for approval.
        using var response = await SendAsync(HttpMethod.Post, "v1/auth/login", new { email, password, device = DeviceBody(device) }, cancellationToken);
        return await ReadLoginAsync(response, cancellationToken);
    }

    public Task<AuthSessionResponse> RefreshAsync(string refreshToken, CancellationToken cancellationToken) =>
        PostAsync<AuthSessionResponse>("v1/auth/refresh", new { refreshToken }, cancellationToken);

    public async Task SignOutAsync(CancellationToken cancellationToken)
    {
        // Only the status matters here. The response is disposed unread, and a failing status
        // still throws from SendAsync.
        using var _ = await PostAsync("v1/auth/logout", null, cancellationToken);
    }

    public Task<AccountAccessResponse> GetAccessAsync(CancellationToken cancellationToken) =>
        GetAsync<AccountAccessResponse>("v1/account/access", cancellationToken);

    public Task<AccountAccessResponse> AcknowledgeLegalReviewAsync(AccountLegalReviewAcknowledgement acknowledgement, CancellationToken cancellationToken) =>
        PostAsync<AccountAccessResponse>("v1/account/legal-review", acknowledgement, cancellationToken);

    public Task<AccountRegistrationHandle> RegisterAsync(string email, string password, AccountLegalAcknowledgement acknowledgement, BridgeDeviceState device, CancellationToken cancellationToken) =>
        PostAsync<AccountRegistrationHandle>("v1/auth/register", new { email, password, legalAcknowledgement = acknowledgement, device = DeviceBody(device) }, cancellationToken);

    public async Task<AccountRegistrationContinuationStatusResult> GetRegistrationContinuationAsync(AccountRegistrationHandle handle, CancellationToken cancellationToken)
    {
        var answer = await PostAsync<ContinuationResponse>(
            "v1/auth/register/continuation",
            new { handle.RegistrationId, handle.RegistrationSecret },
            cancellationToken);
        // Status is matched as a string. "authenticated" with a session gives the session.
        // "pending" gives the next poll delay, falling back to the handle's delay when the reply
        // has none. Anything else, including "authenticated" without a session, requires a manual
        // sign-in.
        return answer switch
        {
            { Status: "authenticated", Session: { } session } => AccountRegistrationContinuationStatusResult.Authenticated(session),
            { Status: "pending" } => AccountRegistrationContinuationStatusResult.Pending(answer.PollAfterSeconds ?? handle.PollAfterSeconds),
            _ => AccountRegistrationContinuationStatusResult.RequireSignIn(),
        };
    }

    public async Task ResendActivationAsync(AccountActivationResendRequest request, CancellationToken cancellationToken)
    {
        using var _ = await PostAsync("v1/auth/activation/resend", request, cancellationToken);
    }

    public Task<AccountPasswordRecoveryResponse> RequestPasswordRecoveryAsync(AccountPasswordRecoveryRequest request, CancellationToken cancellationToken) =>
        PostAsync<AccountPasswordRecoveryResponse>("v1/auth/password-recovery", request, cancellationToken);

    /// <summary>Approved gives the session; still pending gives the pending login; denied (403) and expired (410) throw.</summary>
    public async Task<AccountLoginResult> GetPendingLoginStatusAsync(AccountPendingLoginStatusRequest request, CancellationToken cancellationToken)
    {
        using var response = await PostAsync("v1/auth/pending-login/status", request, cancellationToken);
        return await ReadLoginAsync(response, cancellationToken);
    }

    public async Task<AccountPendingLoginDecisionResult> DecidePendingLoginByEmailAsync(AccountPendingLoginEmailDecisionRequest request, CancellationToken cancellationToken)
    {
        var answer = await PostAsync<JsonElement>("v1/auth/pending-login/email-decision", request, cancellationToken);
        // The shape of the reply decides the result: a body with access_token is read as a
        // session, and any other body is read as a decision record.
        return answer.TryGetProperty("access_token", out _)
            ? AccountPendingLoginDecisionResult.Authenticated(Convert<AuthSessionResponse>(answer))
            : AccountPendingLoginDecisionResult.Decided(Convert<AccountPendingLoginDecisionResponse>(answer));
    }

    public async Task CancelPendingLoginAsync(AccountPendingLoginStatusRequest request, CancellationToken cancellationToken)
    {
        using var _ = await PostAsync("v1/auth/pending-login/cancel", request, cancellationToken);
    }

    public Task<AccountSecuritySessionListResponse> GetSecuritySessionsAsync(CancellationToken cancellationToken) =>
        GetAsync<AccountSecuritySessionListResponse>("v1/account/sessions", cancellationToken);

    public Task<AccountSecurityEventListResponse> GetSecurityEventsAsync(CancellationToken cancellationToken) =>
        GetAsync<AccountSecurityEventListResponse>("v1/account/security-events", cancellationToken);

    /// <summary>
    /// The session id is escaped so it stays a single path segment.
    /// </summary>
    public Task<AccountSecurityRevokeResponse> RevokeSessionAsync(string sessionId, CancellationToken cancellationToken) =>
        PostAsync<AccountSecurityRevokeResponse>($"v1/account/sessions/{Uri.EscapeDataString(sessionId)}/revoke", null, cancellationToken);

    public Task<AccountSecurityRevokeResponse> RevokeAllSessionsAsync(AccountSecurityRevokeAllRequest request, CancellationToken cancellationToken) =>
        PostAsync<AccountSecurityRevokeResponse>("v1/account/sessions/revoke-all", request, cancellationToken);

    /// <summary>
    /// A smaller device summary than the one RegisterDeviceAsync sends; no OS details go with
    /// sign-in or registration.
    /// </summary>
    private static object DeviceBody(BridgeDeviceState device) =>
        new { device.DeviceId, device.Platform, device.DeviceKind, AppVersion = device.ApplicationVersion, device.DisplayName };

    /// <summary>
    /// HTTP 202 Accepted means the sign-in waits for approval, and its body holds the pending
    /// login; any other success status is read as a full session.
    /// </summary>
    private async Task<AccountLoginResult> ReadLoginAsync(HttpResponseMessage response, CancellationToken cancellationToken) =>
        response.StatusCode == HttpStatusCode.Accepted
            ? AccountLoginResult.Pending((await ReadAsync<AccountPendingLoginResponse>(response, cancellationToken)).PendingLogin)
            : AccountLoginResult.Authenticated(await ReadAsync<AuthSessionResponse>(response, cancellationToken));

    private async Task<T> GetAsync<T>(string path, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Get, path, null, cancellationToken);
        return await ReadAsync<T>(response, cancellationToken);
    }

    private async Task<T> PostAsync<T>(string path, object? body, CancellationToken cancellationToken)
    {
        using var response = await PostAsync(path, body, cancellationToken);
        return await ReadAsync<T>(response, cancellationToken);
    }

    /// <summary>
    /// Returns the live response, which the caller owns and must dispose; every caller here does so
    /// with using.
    /// </summary>
    private Task<HttpResponseMessage> PostAsync(string path, object? body, CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Post, path, body, cancellationToken);

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body, CancellationToken cancellationToken, string? ifNoneMatch = null)
    {
        using var request = new HttpRequestMessage(method, path);
        // Ready-made HttpContent passes through as it is. Any other body is serialized by its
        // runtime type, which anonymous objects need, since typed as object their members would
        // not be seen.
        if (body is not null)
            request.Content = body as HttpContent ?? JsonContent.Create(body, body.GetType(), options: Json);
        if (AccessToken is { } token)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (ifNoneMatch is not null)
            request.Headers.TryAddWithoutValidation("If-None-Match", ifNoneMatch);
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, cancellationToken);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            throw new AccountApiException(AccountApiErrorKind.Transport, "The account service cannot be reached. Check your connection and try again.", null, exception);
        }

        // A 304 counts as success here so GetLegalDocumentsAsync can see it; every other
        // non-success status becomes an exception.
        if (response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.NotModified)
            return response;
        // The failed response is disposed once FailureAsync has read its error body.
        using (response)
            throw await FailureAsync(response, cancellationToken);
    }

    private static async Task<AccountApiException> FailureAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        string? code = null;
        try
        {
            // Reads an optional code from a body such as {"error":"invalid_credentials"}. A body
            // that is not JSON, is not an object, lacks error or holds a non-string leaves the
            // code null, and then only the status decides.
            code = (await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken)).GetProperty("error").GetString();
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or KeyNotFoundException or NotSupportedException)
        {
        }

        // Arms are tried in order, so status rules win over codes. A 500 that carries
        // registration_failed is Server, not RegistrationFailed. A 403 without
        // email_verification_required falls through to the code arms and then to Rejected. A 400
        // with legal_documents_changed is Rejected with the review message.
        var (kind, message) = ((int)response.StatusCode, code) switch
        {
            (401, "invalid_credentials") => (AccountApiErrorKind.InvalidCredentials, "The email or password is incorrect."),
            (401, _) => (AccountApiErrorKind.Unauthorized, "The session has ended. Sign in again."),
            (403, "email_verification_required") => (AccountApiErrorKind.EmailVerificationRequired, "Your account is not activated. Use the activation link sent to your email."),
            (429, _) => (AccountApiErrorKind.RateLimited, "Too many attempts. Wait a moment and try again."),
            (>= 500, _) => (AccountApiErrorKind.Server, "The account service is unavailable. Try again later."),
            (_, "registration_failed") => (AccountApiErrorKind.RegistrationFailed, "The account could not be created."),
            (_, "legal_documents_changed") => (AccountApiErrorKind.Rejected, "The legal documents have changed. Review them again."),
            _ => (AccountApiErrorKind.Rejected, "The account service refused the request."),
        };
        return new AccountApiException(kind, message, response.StatusCode);
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            // A JSON null body deserializes to null and is turned into the same unreadable-answer
            // error as malformed JSON.
            return await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken) ?? throw new JsonException("Empty body.");
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or NotSupportedException)
        {
            throw new AccountApiException(AccountApiErrorKind.InvalidResponse, "The account service sent an answer that could not be read.", response.StatusCode, exception);
        }
    }

    private static T Convert<T>(JsonElement element)
    {
        try
        {
            // Follows the same rule as ReadAsync for an element that is already parsed; the
            // element carries no status code, so null is passed.
            return element.Deserialize<T>(Json) ?? throw new JsonException("Empty body.");
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            throw new AccountApiException(AccountApiErrorKind.InvalidResponse, "The account service sent an answer that could not be read.", null, exception);
        }
    }

    /// <summary>
    /// Read with the shared options, so poll_after_seconds maps to PollAfterSeconds; a missing
    /// value stays null.
    /// </summary>
    private sealed record ContinuationResponse(string Status, int? PollAfterSeconds, AuthSessionResponse? Session);
}
