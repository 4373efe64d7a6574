using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace InstanceControl.Windows.Core;

/// <summary>
/// Runs the clone worker, an outside program, once per request: one JSON request line on its
/// standard input, JSON message lines on its standard output (the identity, progress, the prepared
/// clone, or an error).
/// </summary>
public sealed class WindowsCloneWorkerClient(AgentProcessStartInfo startInfo)
{
    private const string PairingAlphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    private const int MaximumMessageBytes = 1_048_576;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    /// <summary>
    /// The canonical XXXX-XXXX-XXXX-XXXX form of a typed pairing code: case, spaces and hyphens are
    /// ignored, and I, L, O and U are read as the digits and letter they are mistaken for.
    /// </summary>
    public static string NormalizePairingCode(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var characters = value.ToUpperInvariant()
            .Where(character => character is not (' ' or '-' or '\t'))
            .Select(character => character switch { 'I' or 'L' => '1', 'O' => '0', 'U' => 'V', _ => character })
            .ToArray();
        if (characters.Length != 16 || characters.Any(character => !PairingAlphabet.Contains(character)))
            throw new ArgumentException("A pairing code has sixteen characters from its alphabet.", nameof(value));
        var code = string.Join('-', new string(characters).Chunk(4).Select(chunk => new string(chunk)));
        return WindowsTransferPublicIdentity.IsPairingCode(code) ? code : throw new ArgumentException("The pairing code is invalid.", nameof(value));
    }

    /// <summary>This device's transfer identity with its pairing code.</summary>
    public async Task<WindowsTransferPublicIdentity> GetIdentityAsync(string deviceId, CancellationToken cancellationToken)
    {
        var answer = await RunAsync(new { command = "identity", device_id = deviceId }, "identity", null, cancellationToken);
        return answer["identity"].Deserialize<WindowsTransferPublicIdentity>(Json)
            ?? throw new InvalidDataException("The clone worker sent no identity.");
    }

    /// <summary>Whether the identity's pairing code is the one the worker derives from its keys.</summary>
    public async Task<bool> VerifyPeerAsync(WindowsTransferPublicIdentity peer, CancellationToken cancellationToken)
    {
        var answer = await RunAsync(new { command = "verify_peer", identity = peer }, "verified", null, cancellationToken);
        return answer["valid"]?.GetValue<bool>() == true;
    }

    /// <summary>Prepares the encrypted clone of an instance folder for the target identity.</summary>
    public async Task<WindowsPreparedClone> PrepareAsync(
        AccountDeviceCloneRequest request,
        string sourcePath,
        WindowsTransferPublicIdentity target,
        string outputFolder,
        Action<WindowsCloneWorkerProgress> progress,
        CancellationToken cancellationToken)
    {
        var answer = await RunAsync(new
        {
            command = "prepare",
            request_id = request.Id,
            source_device_id = request.SourceDeviceId,
            target_device_id = request.TargetDeviceId,
            instance_id = request.SourceIdeInstanceId,
            source_path = sourcePath,
            target_identity = target,
            output_folder = outputFolder,
        }, "prepared", progress, cancellationToken);
        return answer["clone"].Deserialize<WindowsPreparedClone>(Json)
            ?? throw new InvalidDataException("The clone worker sent no prepared clone.");
    }

    private async Task<JsonNode> RunAsync(object request, string expected, Action<WindowsCloneWorkerProgress>? progress, CancellationToken cancellationToken)
    {
        var info = DiscoveryAgentClient.Redirected(startInfo);
        using var process = Process.Start(info) ?? throw new InvalidOperationException("The clone worker could not be started.");
        try
        {
            await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(request, Json).AsMemory(), cancellationToken);
            process.StandardInput.Close();
            while (await process.StandardOutput.ReadLineAsync(cancellationToken) is { } line)
            {
                if (line.Length > MaximumMessageBytes)
                    throw new InvalidDataException("The clone worker sent a message larger than allowed.");
                var message = JsonNode.Parse(line) ?? throw new InvalidDataException("The clone worker sent an empty message.");
                var type = message["type"]?.GetValue<string>();
                if (type == expected)
                    return message;
                if (type == "error")
                    throw new InvalidOperationException(message["message"]?.GetValue<string>() ?? "The clone worker failed.");
                if (type == "progress" && message["progress"].Deserialize<WindowsCloneWorkerProgress>(Json) is { } update)
                    progress?.Invoke(update);
            }
            throw new InvalidDataException("The clone worker stopped without an answer.");
        }
        finally
        {
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
        }
    }
}
