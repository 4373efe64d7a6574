// Stand-in for the discovery agent, an outside program: it speaks the agent's JSON line protocol on
// standard input and output and "discovers" instances in one folder that its own setting names
// (DISCOVERY_AGENT_STUB_ROOT, default ./instances). Each subfolder is an instance; an optional
// instance.json in it sets displayName, product, kind, status and port.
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
        JsonNode? settings = null;
        var settingsPath = Path.Combine(folder, "instance.json");
        try
        {
            settings = File.Exists(settingsPath) ? JsonNode.Parse(File.ReadAllText(settingsPath)) : null;
        }
        catch (JsonException)
        {
        }

        var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal).Select(path => new FileInfo(path)).ToArray();
        var content = string.Join('\n', files.Select(file => $"{Path.GetRelativePath(folder, file.FullName)}|{file.Length}|{file.LastWriteTimeUtc:O}"));
        instances.Add(new JsonObject
        {
            ["instanceId"] = Hash(Path.GetFileName(folder))[..16],
            ["displayName"] = settings?["displayName"]?.GetValue<string>() ?? Path.GetFileName(folder),
            ["product"] = settings?["product"]?.GetValue<string>() ?? "policyCenter",
            ["kind"] = settings?["kind"]?.GetValue<string>() ?? "server",
            ["status"] = settings?["status"]?.GetValue<string>() ?? "stopped",
            ["port"] = settings?["port"]?.GetValue<int>(),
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
        ["scanRoots"] = new JsonArray(root),
        ["instances"] = instances,
    };
}

static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
