/*
 * Starts the discovery agent on demand and exchanges newline-delimited JSON with it. ScanAsync and
 * StopAsync take the same gate, so at most one exchange is in flight. EnsureStartedAsync reuses a
 * live process or starts a new one, spacing out restarts. It completes a hello handshake that
 * checks the protocol version before any scan, and sets the output stream that ReceiveAsync reads.
 * Failures of the process, pipe or protocol surface as DiscoveryAgentException with an error code.
 * Unreadable or oversized messages and cancelled reads also kill the process.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace InstanceControl.Windows.Core;

/// <summary>A discovery failure as the agent or its client reports it.</summary>
public sealed class DiscoveryAgentException(DiscoveryAgentError error) : Exception(error.Message)
{
    /// <summary>The agent could not be started (or restarted within its limits).</summary>
    public const string StartFailedCode = "agent_start_failed";

    public DiscoveryAgentError Error { get; } = error;
}

/// <summary>
/// Runs the discovery agent, an outside program, and speaks its JSON message protocol over
/// standard input and output: one message a line, at most
/// <see cref="DiscoveryAgentOptions.MaximumMessageBytes"/> bytes. A crashed agent is restarted with
/// growing delays, at most <see cref="DiscoveryAgentOptions.MaxRestartAttempts"/> times within
/// <see cref="DiscoveryAgentOptions.RestartWindow"/>.
/// </summary>
public sealed class DiscoveryAgentClient(AgentProcessStartInfo startInfo, DiscoveryAgentOptions options) : IAsyncDisposable
{
    /// <summary>
    /// Web defaults write camelCase names and read them case-insensitively; null members are left
    /// out when writing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Held for a whole request and answer, so replies cannot interleave and StopAsync waits for a
    /// scan in progress.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Times of recent restarts. Entries older than RestartWindow are dropped before each restart.
    /// </summary>
    private readonly List<DateTimeOffset> _restarts = [];
    private Process? _process;
    private Stream? _output;
    /// <summary>
    /// Counts every start attempt, including failed ones, and is never reset, so any start after
    /// the first is treated as a restart.
    /// </summary>
    private int _starts;

    /// <summary>Asks for one discovery result; a full scan also measures what an observe reuses.</summary>
    public async Task<AgentSnapshot> ScanAsync(bool full, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var process = await EnsureStartedAsync(cancellationToken);
            var requestId = Guid.NewGuid().ToString("N");
            // Written as one line, for example {"type":"scan","requestId":"<32 hex
            // digits>","mode":"observe"}.
            await SendAsync(process, new { type = "scan", requestId, mode = full ? "full" : "observe" }, cancellationToken);
            while (true)
            {
                var message = await ReceiveAsync(process, cancellationToken);
                // Lines tagged with another request id, or with none, are skipped rather than
                // taken as this answer.
                if (message.RequestId != requestId)
                    continue;
                if (message is { Type: "snapshot", Snapshot: { } snapshot })
                    return snapshot;
                // Any other message carrying this id ends the scan with the agent's own error, or
                // with protocol_error when it sent none.
                throw new DiscoveryAgentException(message.Error ?? new DiscoveryAgentError("protocol_error", "The agent sent an unexpected answer."));
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Asks the agent to shut down, and ends it when it has not within the grace period.</summary>
    public async Task StopAsync()
    {
        await _gate.WaitAsync();
        try
        {
            // Taking the process atomically makes a second StopAsync return at once.
            if (Interlocked.Exchange(ref _process, null) is not { } process)
                return;
            using var timeout = new CancellationTokenSource(options.GracefulShutdownTimeout);
            try
            {
                if (!process.HasExited)
                    await SendAsync(process, new { type = "shutdown" }, timeout.Token);
                await process.WaitForExitAsync(timeout.Token);
            }
            catch (Exception exception) when (exception is OperationCanceledException or IOException or DiscoveryAgentException or InvalidOperationException)
            {
                Kill(process);
            }
            process.Dispose();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    private async Task<Process> EnsureStartedAsync(CancellationToken cancellationToken)
    {
        if (_process is { HasExited: false } running)
            return running;
        if (_process is { } exited)
        {
            exited.Dispose();
            _process = null;
        }

        // The first start has no delay and records no restart.
        if (_starts > 0)
        {
            var now = DateTimeOffset.UtcNow;
            _restarts.RemoveAll(time => now - time > options.RestartWindow);
            if (_restarts.Count >= options.MaxRestartAttempts)
                throw StartFailed("The agent stopped too often and is not restarted for now.");
            // Doubles per recent restart. For example, an initial delay of 1 s with two restarts
            // inside the window waits 1 s × 2² = 4 s, capped at MaximumRestartDelay.
            var delay = options.InitialRestartDelay * Math.Pow(2, _restarts.Count);
            _restarts.Add(now);
            await Task.Delay(delay < options.MaximumRestartDelay ? delay : options.MaximumRestartDelay, cancellationToken);
        }

        _starts++;
        var info = Redirected(startInfo);
        Process process;
        try
        {
            // Process.Start returns null when no new process was started, and that is reported
            // like a failed start.
            process = Process.Start(info) ?? throw StartFailed("The agent could not be started.");
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            throw StartFailed("The agent could not be started.");
        }

        _process = process;
        // Buffering keeps the one-byte reads in ReceiveAsync from reaching the pipe each time.
        _output = new BufferedStream(process.StandardOutput.BaseStream);
        await SendAsync(process, new { type = "hello", protocolVersion = DiscoveryAgentOptions.ProtocolVersion }, cancellationToken);
        using var handshake = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The handshake gets at most 10 seconds on top of the caller's token. If it times out,
        // ReceiveAsync kills the process and rethrows the cancellation.
        handshake.CancelAfter(TimeSpan.FromSeconds(10));
        var hello = await ReceiveAsync(process, handshake.Token);
        if (hello.Type != "hello" || hello.ProtocolVersion != DiscoveryAgentOptions.ProtocolVersion)
        {
            Kill(process);
            throw new DiscoveryAgentException(new DiscoveryAgentError("protocol_mismatch", "The agent speaks another protocol version."));
        }
        return process;
    }

    /// <summary>An outside program's start with its standard input and output redirected.</summary>
    internal static ProcessStartInfo Redirected(AgentProcessStartInfo startInfo)
    {
        // Redirecting the standard streams needs UseShellExecute set to false.
        var info = new ProcessStartInfo(startInfo.FileName)
        {
            WorkingDirectory = startInfo.WorkingDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var argument in startInfo.Arguments)
            info.ArgumentList.Add(argument);
        foreach (var (name, value) in startInfo.Environment)
            info.Environment[name] = value;
        return info;
    }

    private static DiscoveryAgentException StartFailed(string message) =>
        new(new DiscoveryAgentError(DiscoveryAgentException.StartFailedCode, message));

    private static async Task SendAsync(Process process, object message, CancellationToken cancellationToken)
    {
        var line = JsonSerializer.Serialize(message, Json);
        try
        {
            // WriteLineAsync adds the newline that ends the message, and the flush hands it to the
            // agent at once.
            await process.StandardInput.WriteLineAsync(line.AsMemory(), cancellationToken);
            await process.StandardInput.FlushAsync(cancellationToken);
        }
        catch (IOException)
        {
            throw new DiscoveryAgentException(new DiscoveryAgentError("agent_exited", "The agent stopped unexpectedly."));
        }
    }

    /// <summary>Reads one message line; a longer line or a broken one ends the agent.</summary>
    private async Task<AgentMessage> ReceiveAsync(Process process, CancellationToken cancellationToken)
    {
        // Set by EnsureStartedAsync, which every caller runs before receiving.
        var stream = _output!;
        var buffer = new MemoryStream();
        var one = new byte[1];
        while (true)
        {
            int read;
            try
            {
                // A cancelled read would leave part of a line unread, so the agent is ended rather
                // than read from again.
                read = await stream.ReadAsync(one, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                Kill(process);
                throw;
            }

            // A read of zero bytes means the agent closed its output.
            if (read == 0)
                throw new DiscoveryAgentException(new DiscoveryAgentError("agent_exited", "The agent stopped unexpectedly."));
            if (one[0] == (byte)'\n')
                break;
            // Checked before each byte is stored, so a line may hold exactly MaximumMessageBytes
            // bytes before its newline, and one byte more fails.
            if (buffer.Length >= DiscoveryAgentOptions.MaximumMessageBytes)
            {
                Kill(process);
                throw new DiscoveryAgentException(new DiscoveryAgentError("message_too_large", "The agent sent a message larger than allowed."));
            }
            buffer.WriteByte(one[0]);
        }

        try
        {
            // A line that reads as JSON null counts as unreadable, like malformed JSON.
            return JsonSerializer.Deserialize<AgentMessage>(buffer.ToArray(), Json) ?? throw new JsonException();
        }
        catch (JsonException)
        {
            Kill(process);
            throw new DiscoveryAgentException(new DiscoveryAgentError("protocol_error", "The agent sent a message that could not be read."));
        }
    }

    private static void Kill(Process process)
    {
        try
        {
            // Ends the agent together with any processes it started.
            process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// One incoming line. The code reads ProtocolVersion from hello, Snapshot from snapshot, and
    /// Error from other answers.
    /// </summary>
    private sealed record AgentMessage(
        string Type,
        string? RequestId,
        int? ProtocolVersion,
        AgentSnapshot? Snapshot,
        DiscoveryAgentError? Error);
}
