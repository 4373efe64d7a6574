/*
 * Carries the result of a pending-login decision as one of two payloads: an authentication session
 * or a decision response. Only the two factories can build it, and each rejects null, so exactly
 * one property is set and the other is null. ToString keeps both payloads out of its text.
 */
using System;
using InstanceControl.Windows.Core;

namespace InstanceControl.Windows.Core;

public sealed class AccountPendingLoginDecisionResult
{
    private AccountPendingLoginDecisionResult(
        AuthSessionResponse? authentication,
        AccountPendingLoginDecisionResponse? decision)
    {
        Authentication = authentication;
        Decision = decision;
    }

    public AuthSessionResponse? Authentication { get; }

    public AccountPendingLoginDecisionResponse? Decision { get; }

    public static AccountPendingLoginDecisionResult Authenticated(AuthSessionResponse response)
    {
        return new AccountPendingLoginDecisionResult(response ?? throw new ArgumentNullException(nameof(response)), null);
    }

    public static AccountPendingLoginDecisionResult Decided(AccountPendingLoginDecisionResponse decision)
    {
        return new AccountPendingLoginDecisionResult(null, decision ?? throw new ArgumentNullException(nameof(decision)));
    }

    /// <summary>
    /// Names only which payload is present, never its contents, so logging the result prints no
    /// session or decision data.
    /// </summary>
    public override string ToString()
    {
        return Authentication is not null
            ? "AccountPendingLoginDecisionResult { Authentication = [redacted] }"
            : "AccountPendingLoginDecisionResult { Decision = [redacted] }";
    }
}
