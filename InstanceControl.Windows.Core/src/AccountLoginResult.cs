/*
 * Holds one of two sign-in outcomes: a completed session or a pending login that needs a further
 * step. Instances come only from the two factory methods, each of which rejects null, so exactly
 * one of the two properties is set.
 */
using System;

namespace InstanceControl.Windows.Core;

public sealed class AccountLoginResult
{
    private AccountLoginResult(AuthSessionResponse authentication, AccountPendingLogin? pendingLogin)
    {
        Authentication = authentication;
        PendingLogin = pendingLogin;
    }

    public AuthSessionResponse? Authentication { get; }
    public AccountPendingLogin? PendingLogin { get; }

    public bool IsAuthenticated => Authentication is not null;
    public bool RequiresStepUp => PendingLogin is not null;

    public static AccountLoginResult Authenticated(AuthSessionResponse response)
        => new(response ?? throw new ArgumentNullException(nameof(response)), null);

    /// <summary>
    /// Passes null! for the session, so Authentication reads null and IsAuthenticated is false.
    /// </summary>
    public static AccountLoginResult Pending(AccountPendingLogin pendingLogin)
        => new(null!, pendingLogin ?? throw new ArgumentNullException(nameof(pendingLogin)));

    public override string ToString()
        => IsAuthenticated
            ? "AccountLoginResult { Authentication = [redacted] }"
            : "AccountLoginResult { PendingLogin = [redacted] }";
}
