/*
 * Holds one of three outcomes of polling a registration continuation: wait the given number of
 * seconds and poll again, sign in separately, or use a returned session. The private constructor
 * is reached only through the three factories, so each instance has exactly one of
 * PollAfterSeconds non-null, SignInRequired true or Authentication non-null.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace InstanceControl.Windows.Core;

public sealed class AccountRegistrationContinuationStatusResult
{
    private AccountRegistrationContinuationStatusResult(
        int? pollAfterSeconds,
        bool signInRequired,
        AuthSessionResponse? authentication)
    {
        PollAfterSeconds = pollAfterSeconds;
        SignInRequired = signInRequired;
        Authentication = authentication;
    }

    public int? PollAfterSeconds { get; }
    public bool SignInRequired { get; }
    public AuthSessionResponse? Authentication { get; }

    /// <summary>
    /// No range check is applied, so Pending(30) yields PollAfterSeconds 30, SignInRequired false
    /// and Authentication null.
    /// </summary>
    public static AccountRegistrationContinuationStatusResult Pending(int pollAfterSeconds)
        => new(pollAfterSeconds, signInRequired: false, authentication: null);

    public static AccountRegistrationContinuationStatusResult RequireSignIn()
        => new(pollAfterSeconds: null, signInRequired: true, authentication: null);

    public static AccountRegistrationContinuationStatusResult Authenticated(AuthSessionResponse response)
        => new(pollAfterSeconds: null, signInRequired: false, authentication: response ?? throw new ArgumentNullException(nameof(response)));

    public override string ToString()
    {
        // The session case is tested first so it is always masked; for Pending(30) the last branch
        // prints "PollAfterSeconds = 30", with the doubled braces giving literal braces.
        if (Authentication is not null)
        {
            return "AccountRegistrationContinuationStatusResult { Authentication = [redacted] }";
        }

        return SignInRequired
            ? "AccountRegistrationContinuationStatusResult { SignInRequired = true }"
            : $"AccountRegistrationContinuationStatusResult {{ PollAfterSeconds = {PollAfterSeconds} }}";
    }
}
