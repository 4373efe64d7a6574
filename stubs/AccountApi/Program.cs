// Stand-in for the account service: a plain ASP.NET Core app bound to 127.0.0.1,
// holding everything in memory. It "sends" mail by printing it and keeping it in an outbox that
// runs and tests can read (GET /stub/outbox, or AccountApiStub.State in a test). It is not the
// real service; it answers consistently enough for the app's own checks to pass.
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace InstanceControl.Stubs.AccountApi;

public static class Program
{
    public static void Main()
    {
        var port = Environment.GetEnvironmentVariable("ACCOUNT_STUB_PORT") ?? "5080";
        AccountApiStub.Build($"http://127.0.0.1:{port}", AccountApiStubOptions.FromEnvironment()).Run();
    }
}

public sealed record AccountApiStubOptions
{
    /// <summary>Ready, activated accounts that have accepted the current documents.</summary>
    public IReadOnlyList<(string Email, string Password)> Accounts { get; init; } = [];
    public bool AnnounceSnapshotV1 { get; init; } = true;
    public TimeSpan PendingLoginLifetime { get; init; } = TimeSpan.FromMinutes(5);
    public TimeSpan AccessTokenLifetime { get; init; } = TimeSpan.FromHours(1);
    public int PollAfterSeconds { get; init; } = 2;

    /// <summary>
    /// ACCOUNT_STUB_ACCOUNTS="email:password,…" seeds accounts; ACCOUNT_STUB_SNAPSHOT_V1=0 stops
    /// announcing the snapshot-v1 capability.
    /// </summary>
    public static AccountApiStubOptions FromEnvironment() => new()
    {
        Accounts = (Environment.GetEnvironmentVariable("ACCOUNT_STUB_ACCOUNTS") ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(entry => entry.Split(':', 2))
            .Where(parts => parts.Length == 2)
            .Select(parts => (parts[0].ToLowerInvariant(), parts[1]))
            .ToArray(),
        AnnounceSnapshotV1 = Environment.GetEnvironmentVariable("ACCOUNT_STUB_SNAPSHOT_V1") != "0",
    };
}

public static class AccountApiStub
{
    /// <param name="state">The state of an earlier run to serve again (a restart); null starts empty.</param>
    public static WebApplication Build(string url, AccountApiStubOptions options, StubState? state = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(json =>
            json.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        builder.Services.AddSingleton(state ?? new StubState(options));
        var app = builder.Build();
        AuthEndpoints.Map(app);
        AccountEndpoints.Map(app);
        DeviceEndpoints.Map(app);
        CloneEndpoints.Map(app);
        return app;
    }

    public static StubState State(this WebApplication app) => app.Services.GetRequiredService<StubState>();
}
