namespace InstanceControl.Windows.Core;

/// <summary>
/// The bridge behind the app: one immutable <see cref="BridgeAppState"/>, replaced with `with` and
/// raised through <see cref="StateChanged"/> from any thread. This part holds the start, sign-in,
/// session restore and sign-out.
/// </summary>
public sealed partial class BridgeController :
    IBridgeController,
    IAccountPasswordRecoveryController,
    IAccountRegistrationContinuationController,
    IAccountLoginStepUpController,
    IAsyncDisposable
{
    private readonly object _gate = new();
    private readonly AccountApiClient _api;
    private readonly SavedSessionStore _sessions;
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private BridgeAppState _state = BridgeAppState.Initial;
    private AuthSessionResponse? _session;

    public BridgeController(
        AccountApiClient api,
        SavedSessionStore sessions,
        BridgeDeviceState device,
        ILocalBridgeStateStore localState,
        DiscoveryAgentClient agent,
        DeviceSyncOptions syncOptions,
        WindowsCloneWorkerClient cloneWorker,
        string cloneFolder)
    {
        _cloneWorker = cloneWorker;
        _cloneFolder = cloneFolder;
        _api = api;
        _sessions = sessions;
        _localState = localState;
        _agent = agent;
        _syncOptions = syncOptions;
        Device = device;
        _state = _state with { Device = device };
    }

    public BridgeDeviceState Device { get; }

    public BridgeAppState State
    {
        get { lock (_gate) return _state; }
    }

    public event EventHandler<BridgeAppState>? StateChanged;

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        var saved = _sessions.Load();
        if (saved?.RefreshToken is { } refreshToken)
        {
            try
            {
                await CompleteSignInAsync(await _api.RefreshAsync(refreshToken, cancellationToken), cancellationToken);
            }
            catch (AccountApiException exception)
            {
                // A refused session is forgotten; one the service could not answer for is kept.
                if (exception.Kind != AccountApiErrorKind.Transport)
                    _sessions.Clear();
                SignedOut(exception.Kind == AccountApiErrorKind.Transport ? exception.Message : null);
            }
        }

        Update(state => state with { IsCheckingAuthentication = false });
        _ = RefreshLegalDocumentsAsync(CancellationToken.None);
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        CancelAccountWork();
        await StopProductServicesAsync();
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        _api.Dispose();
    }

    public async Task SignInAsync(string email, string password, CancellationToken cancellationToken = default)
    {
        Update(state => state with { IsBusy = true, ErrorMessage = null, AuthenticationErrorKind = null });
        try
        {
            var result = await _api.SignInAsync(email, password, Device, cancellationToken);
            if (result.Authentication is { } session)
                await CompleteSignInAsync(session, cancellationToken);
            else
                StartPendingLogin(result.PendingLogin!);
        }
        catch (AccountApiException exception)
        {
            Update(state => state with { ErrorMessage = exception.Message, AuthenticationErrorKind = exception.Kind });
        }
        finally
        {
            Update(state => state with { IsBusy = false });
        }
    }

    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        Update(state => state with { IsBusy = true });
        await StopProductServicesAsync();
        try
        {
            if (_session is not null)
                await _api.SignOutAsync(cancellationToken);
        }
        catch (AccountApiException)
        {
            // The session ends here whether or not the service could be told.
        }
        _sessions.Clear();
        SignedOut(null);
    }

    /// <summary>Signed in: the session is kept, the account's access is read, and a granted account starts its services.</summary>
    private async Task CompleteSignInAsync(AuthSessionResponse session, CancellationToken cancellationToken)
    {
        CancelAccountWork();
        _session = session;
        _api.AccessToken = session.AccessToken;
        _sessions.Save(session);
        var access = await _api.GetAccessAsync(cancellationToken);
        Update(state => state with
        {
            IsAuthenticated = true,
            IsCheckingAuthentication = false,
            AccountAccess = access.Access,
            ErrorMessage = null,
            AuthenticationErrorKind = null,
            PendingLogin = null,
            RegistrationActivation = null,
        });
        await ApplyAccessAsync(access.Access);
    }

    private async Task ApplyAccessAsync(AccountAccessStatus access)
    {
        if (access.AccessGranted)
            await StartProductServicesAsync();
        else if (access.LegalReview.Required)
            await RefreshLegalDocumentsAsync(CancellationToken.None);
    }

    /// <summary>Back to the sign-in form; the legal documents and the device stay.</summary>
    private void SignedOut(string? message)
    {
        CancelAccountWork();
        _session = null;
        _api.AccessToken = null;
        Update(state => BridgeAppState.Initial with
        {
            IsCheckingAuthentication = false,
            Device = state.Device,
            ErrorMessage = message,
            LegalDocuments = state.LegalDocuments,
            LegalDocumentDisplayState = state.LegalDocumentDisplayState,
            LegalDocumentsMessage = state.LegalDocumentsMessage,
            LegalDocumentsRevision = state.LegalDocumentsRevision,
        });
    }

    /// <summary>
    /// Runs an account call with a fresh access token: an expiring token is refreshed first, and a
    /// refused one is refreshed once; a session the service no longer knows signs this app out.
    /// </summary>
    private async Task<T> AuthorizedAsync<T>(Func<CancellationToken, Task<T>> call, CancellationToken cancellationToken)
    {
        var session = _session ?? throw new AccountApiException(AccountApiErrorKind.Unauthorized, "Sign in first.");
        if (session.ExpiresAt - DateTimeOffset.UtcNow < TimeSpan.FromMinutes(1))
            await RefreshSessionAsync(session, cancellationToken);
        try
        {
            return await call(cancellationToken);
        }
        catch (AccountApiException exception) when (exception.Kind == AccountApiErrorKind.Unauthorized && _session is { } current)
        {
            await RefreshSessionAsync(current, cancellationToken);
            return await call(cancellationToken);
        }
    }

    private async Task RefreshSessionAsync(AuthSessionResponse expired, CancellationToken cancellationToken)
    {
        await _refreshGate.WaitAsync(cancellationToken);
        try
        {
            if (!ReferenceEquals(_session, expired))
                return;
            try
            {
                var session = await _api.RefreshAsync(expired.RefreshToken ?? string.Empty, cancellationToken);
                _session = session;
                _api.AccessToken = session.AccessToken;
                _sessions.Save(session);
            }
            catch (AccountApiException exception) when (exception.Kind is AccountApiErrorKind.Unauthorized or AccountApiErrorKind.Rejected)
            {
                _sessions.Clear();
                SignedOut("Your session has ended. Sign in again.");
                // Not awaited: this may run inside one of the services being stopped.
                _ = StopProductServicesAsync();
                throw;
            }
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    private void Update(Func<BridgeAppState, BridgeAppState> change)
    {
        BridgeAppState next;
        lock (_gate)
        {
            next = change(_state);
            // An unchanged state (a repeated heartbeat, a flag already off) raises nothing.
            if (next == _state)
                return;
            _state = next;
            // Raised inside the gate so that listeners see the states in order.
            StateChanged?.Invoke(this, next);
        }
    }
}

/// <summary>Where the controller keeps its data and finds the service and the outside programs.</summary>
public sealed record BridgeControllerSettings(
    string DataFolder,
    string StatePath,
    string ApplicationVersion,
    Uri AccountServiceAddress,
    AgentProcessStartInfo Agent,
    AgentProcessStartInfo CloneWorker)
{
    /// <summary>The setting that holds the discovery agent's command line.</summary>
    public const string AgentCommandVariable = "INSTANCE_CONTROL_AGENT_COMMAND";

    /// <summary>The setting that holds the clone worker's command line.</summary>
    public const string CloneWorkerCommandVariable = "INSTANCE_CONTROL_CLONE_WORKER_COMMAND";

    public DiscoveryAgentOptions AgentOptions { get; init; } = new();
    public DeviceSyncOptions SyncOptions { get; init; } = new();

    /// <summary>The app's settings: the environment, with defaults for a real install.</summary>
    public static BridgeControllerSettings FromEnvironment(string applicationVersion)
    {
        var statePath = LocalBridgeStateStore.DefaultPath();
        return new BridgeControllerSettings(
            Path.GetDirectoryName(Path.GetDirectoryName(statePath))!,
            statePath,
            applicationVersion,
            AccountApiClient.BaseAddressFromEnvironment(),
            CommandFromEnvironment(AgentCommandVariable, "InstanceControl.DiscoveryAgent.exe"),
            CommandFromEnvironment(CloneWorkerCommandVariable, "InstanceControl.CloneWorker.exe"));
    }

    /// <summary>A command line from a setting (words split at spaces, "quoted" words kept whole), or the default program beside the app.</summary>
    public static AgentProcessStartInfo CommandFromEnvironment(string variable, string defaultProgram)
    {
        var value = Environment.GetEnvironmentVariable(variable);
        var words = string.IsNullOrWhiteSpace(value)
            ? [Path.Combine(AppContext.BaseDirectory, defaultProgram)]
            : System.Text.RegularExpressions.Regex.Matches(value, "\"([^\"]*)\"|(\\S+)")
                .Select(match => match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value)
                .ToArray();
        return new AgentProcessStartInfo(words[0], AppContext.BaseDirectory, words[1..], new Dictionary<string, string>());
    }
}

public sealed partial class BridgeController
{
    /// <summary>The real controller with its real collaborators.</summary>
    public static BridgeController Create(BridgeControllerSettings settings)
    {
        var files = new AtomicFileStore();
        var cryptor = new DpapiProtectedDataCryptor();
        var device = DeviceIdentity.Describe(
            DeviceIdentity.LoadOrCreateDeviceId(Path.Combine(settings.DataFolder, "device-id"), files),
            settings.ApplicationVersion);
        return new BridgeController(
            new AccountApiClient(settings.AccountServiceAddress),
            new SavedSessionStore(Path.Combine(settings.DataFolder, "Bridge", "session.v1.bin"), cryptor, files),
            device,
            new LocalBridgeStateStore(settings.StatePath, cryptor, files),
            new DiscoveryAgentClient(settings.Agent, settings.AgentOptions),
            settings.SyncOptions,
            new WindowsCloneWorkerClient(settings.CloneWorker),
            Path.Combine(settings.DataFolder, "Clones"));
    }
}
