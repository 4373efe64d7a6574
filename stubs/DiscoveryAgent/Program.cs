// Stand-in for the discovery agent, an outside program: it speaks the agent's JSON line protocol on
// standard input and output and "discovers" instances in one folder that its own setting names
// (DISCOVERY_AGENT_STUB_ROOT, default ./instances), standing in for all local fixed drives. Each
// subfolder holding an instance.json is an instance; that file may set displayName, product, kind
// and port. The instance is running when its port accepts a connection on 127.0.0.1.
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var root = Path.GetFullPath(Environment.GetEnvironmentVariable("DISCOVERY_AGENT_STUB_ROOT") ?? "instances");
ulong revision = 0;
string? lastFingerprint = null;
var output = Console.Out;

string? line;
while ((line = Console.In.ReadLine()) is not null)
{
    JsonNode? message;
    try
    {
        message = JsonNode.Parse(line);
    }
    catch (JsonException)
    {
        continue;
    }

    var requestId = message?["requestId"]?.GetValue<string>();
    switch (message?["type"]?.GetValue<string>())
    {
        case "hello":
            Send(new JsonObject { ["type"] = "hello", ["protocolVersion"] = 1, ["agentVersion"] = "0.1.0-stub" });
            break;
        case "scan":
            if (!Directory.Exists(root))
            {
                Send(new JsonObject
                {
                    ["type"] = "error",
                    ["requestId"] = requestId,
                    ["error"] = new JsonObject { ["code"] = "root_unavailable", ["message"] = "The scan folder is not available." },
                });
                break;
            }
            Send(new JsonObject { ["type"] = "snapshot", ["requestId"] = requestId, ["snapshot"] = Scan() });
            break;
        case "shutdown":
            return;
    }
}

void Send(JsonNode message)
{
    output.WriteLine(message.ToJsonString());
    output.Flush();
}

JsonObject Scan()
{
    var instances = new JsonArray();
    foreach (var folder in Directory.GetDirectories(root).Order(StringComparer.Ordinal))
    {
        if (!File.Exists(Path.Combine(folder, "instance.json")))
            continue;
        JsonNode? settings = null;
        var settingsPath = Path.Combine(folder, "instance.json");
        try
        {
            settings = JsonNode.Parse(File.ReadAllText(settingsPath));
        }
        catch (JsonException)
        {
        }

        int? port = settings?["port"] is JsonValue portValue && portValue.TryGetValue<int>(out var number) ? number : null;
        var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal).Select(path => new FileInfo(path)).ToArray();
        var content = string.Join('\n', files.Select(file => $"{Path.GetRelativePath(folder, file.FullName)}|{file.Length}|{file.LastWriteTimeUtc:O}"));
        instances.Add(new JsonObject
        {
            ["instanceId"] = Hash(Path.GetFileName(folder))[..16],
            ["displayName"] = Text(settings, "displayName") ?? Path.GetFileName(folder),
            ["product"] = Text(settings, "product") ?? "policyCenter",
            ["kind"] = Text(settings, "kind") ?? "server",
            ["status"] = port is { } open && Listening(open) ? "running" : "stopped",
            ["port"] = port,
            ["sizeBytes"] = files.Sum(file => file.Length),
            ["contentFingerprint"] = Hash(content),
            ["snapshotRevision"] = 1,
            ["protocolVersion"] = 1,
            ["capabilities"] = new JsonObject { ["canInspect"] = true, ["canExport"] = false, ["canClone"] = true },
            ["localPath"] = folder,
        });
    }

    var fingerprint = Hash(instances.ToJsonString());
    if (fingerprint != lastFingerprint)
    {
        revision++;
        lastFingerprint = fingerprint;
    }

    return new JsonObject
    {
        ["agentVersion"] = "0.1.0-stub",
        ["generatedAt"] = DateTimeOffset.UtcNow.ToString("O"),
        ["snapshotRevision"] = revision,
        ["fingerprint"] = fingerprint,
        ["capabilities"] = new JsonObject { ["instanceDiscovery"] = true, ["processInspection"] = false },
        ["discovery"] = new JsonObject { ["coverage"] = "configured_roots", ["processVisibility"] = "none", ["sizeState"] = "measured", ["warningCodes"] = new JsonArray() },
        ["scanRoots"] = new JsonArray(),
        ["instances"] = instances,
    };
}

static string? Text(JsonNode? settings, string name) =>
    settings?[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

static bool Listening(int port)
{
    try
    {
        using var client = new TcpClient();
        return client.ConnectAsync("127.0.0.1", port).Wait(TimeSpan.FromMilliseconds(300)) && client.Connected;
    }
    catch (AggregateException)
    {
        return false;
    }
}

static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
