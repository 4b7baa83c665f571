// Stand-in for the central server, for local runs and tests: what it remembers (settings, tokens,
// pollers, queued commands and their targets, the request record) and the files it serves.
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace CentralServer;

public sealed class Store
{
    public static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true };
    public readonly string DataDir, FilesDir, UploadsDir, CommandsDir;
    public readonly int HeartbeatSeconds;
    public int RefreshCycle { get; private set; }
    public long ConfigUpdated { get; private set; } = Now();
    readonly string secureAuth, statePath, requestsPath;
    readonly int tokenSeconds;
    readonly byte[] aesKey;
    readonly object gate = new();
    readonly Dictionary<string, DateTime> tokens = new();
    readonly HashSet<string> handshakeTokens = new();
    readonly Dictionary<int, Dictionary<string, (HashSet<string> Found, HashSet<string> Missed)>> progress = new(); // pollerId -> uuid -> addresses
    readonly State state;
    long requestCount;

    public sealed class State
    {
        public Dictionary<string, int> Pollers { get; set; } = new();   // deviceId/uuid/mac/host -> pollerId
        public List<Entry> Commands { get; set; } = new();
    }

    public sealed class Entry
    {
        public JsonObject Command { get; set; } = new();
        public JsonObject Target { get; set; } = new();
        public List<JsonObject> States { get; set; } = new();   // every PATCH /pollercommand/{id}
        public bool Done { get; set; }                           // PATCHed once: out of the queue
        [JsonIgnore] public int Id => Int(Command["id"]);
        [JsonIgnore] public int PollerId => Int(Command["pollerId"]);
    }

    public Store(IConfiguration cfg)
    {
        DataDir = Path.GetFullPath(cfg["DataDir"] ?? "./central-data", Environment.CurrentDirectory);
        FilesDir = Path.Combine(DataDir, "files");
        UploadsDir = Path.Combine(DataDir, "uploads");
        CommandsDir = Path.Combine(DataDir, "commands");
        foreach (var d in new[] { FilesDir, UploadsDir, CommandsDir }) Directory.CreateDirectory(d);
        secureAuth = cfg["SecureAuth"] ?? "";
        tokenSeconds = cfg.GetValue("TokenSeconds", 43200);
        HeartbeatSeconds = cfg.GetValue("HeartbeatSeconds", 25);
        RefreshCycle = cfg.GetValue("RefreshCycle", 1);
        aesKey = Encoding.UTF8.GetBytes(cfg["AesKey"] ?? "PLACEHOLDER_AES_KEY_32_BYTES_XXX");
        statePath = Path.Combine(DataDir, "state.json");
        requestsPath = Path.Combine(DataDir, "requests.jsonl");
        state = File.Exists(statePath) ? JsonSerializer.Deserialize<State>(File.ReadAllText(statePath), Json)! : new State();
        requestCount = File.Exists(requestsPath) ? File.ReadLines(requestsPath).LongCount() : 0;
    }

    public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public static int Int(JsonNode? n) => n is JsonValue v && (v.TryGetValue(out int i) || int.TryParse(v.ToString(), out i)) ? i : 0;
    static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
    void Save() => File.WriteAllText(statePath, JsonSerializer.Serialize(state, Json));
    Entry? Find(int id) => state.Commands.FirstOrDefault(e => e.Id == id);

    // ---- the record: one JSON line per request in <data>/requests.jsonl ------------------------------
    public void Record(string method, string path, JsonObject headers, string? body, int? status, bool gzip)
    {
        const int max = 1_000_000;
        lock (gate)
        {
            var rec = new JsonObject { ["n"] = ++requestCount, ["time"] = DateTime.UtcNow.ToString("o"), ["method"] = method,
                ["path"] = path, ["status"] = status, ["headers"] = headers, ["gzip"] = gzip, ["body"] = body?[..Math.Min(body.Length, max)] };
            if (body?.Length > max) rec["bodyTruncatedFrom"] = body.Length;
            File.AppendAllText(requestsPath, rec.ToJsonString(Json) + "\n");
        }
    }

    public string[] Requests() { lock (gate) return File.Exists(requestsPath) ? File.ReadAllLines(requestsPath) : []; }

    // ---- tokens: the poller sends "Basic " + its secure_auth (RestService.GetToken) -------------------
    public bool BasicOk(string header) =>
        secureAuth != "" && header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase) && header[6..].Trim() == secureAuth;

    public (string Token, int Seconds) NewToken()
    {
        var t = NewSecret();
        lock (gate) tokens[t] = DateTime.UtcNow.AddSeconds(tokenSeconds);
        return (t, tokenSeconds);
    }

    public bool BearerOk(string header)
    {
        lock (gate) return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            && tokens.TryGetValue(header[7..].Trim(), out var until) && until > DateTime.UtcNow;
    }

    public string NewHandshakeToken() { var t = NewSecret(); lock (gate) handshakeTokens.Add(t); return t; }
    public bool HandshakeOk(string? t) { lock (gate) return t != null && handshakeTokens.Contains(t); }

    // ---- commands ----------------------------------------------------------------------------------
    // A tester's command: the Command fields (id optional), an optional "target" object and an optional
    // pollerId (none or 0: the first poller that refreshes takes it). Strings in the target written
    // "encrypt:<plain>" are AES-encrypted the way Utils/CryptoUtil.DecryptStringAES reads them.
    public Entry Queue(JsonObject cmd)
    {
        lock (gate)
        {
            var target = cmd["target"] as JsonObject ?? new JsonObject();
            cmd.Remove("target");
            if (cmd["workType"] == null && cmd["commandType"] != null) cmd["workType"] = cmd["commandType"]!.DeepClone();
            int id = Int(cmd["id"]);
            if (id <= 0) cmd["id"] = id = state.Commands.Select(e => e.Id).Append(0).Max() + 1;
            cmd["state"] ??= "pending";
            cmd["createdTime"] ??= Now();
            target["commandId"] ??= id;
            Encrypt(target);
            if ((string?)cmd["workType"] == "update_config" && cmd["refreshCycle"] != null)
                (RefreshCycle, ConfigUpdated) = (Int(cmd["refreshCycle"]), Now());
            state.Commands.RemoveAll(e => e.Id == id);
            var entry = new Entry { Command = cmd, Target = target };
            state.Commands.Add(entry);
            Save();
            return entry;
        }
    }

    public JsonNode Commands() { lock (gate) return JsonSerializer.SerializeToNode(state.Commands, Json)!; }

    // <data>/commands/*.json (a command object or an array of them) are queued once, then renamed
    // *.json.queued (*.json.bad when they do not parse).
    public int ImportCommandFiles()
    {
        int n = 0;
        foreach (var f in Directory.GetFiles(CommandsDir, "*.json").Order())
        {
            try
            {
                var node = JsonNode.Parse(File.ReadAllText(f));
                foreach (var c in node is JsonArray a ? a.ToArray() : [node]) { Queue((JsonObject)c!.DeepClone()); n++; }
                File.Move(f, f + ".queued", true);
            }
            catch (Exception e) when (e is JsonException or InvalidCastException) { File.Move(f, f + ".bad", true); }
        }
        return n;
    }

    // POST /poller/refresh: the pollerId it sent, else the one it had before (by deviceId, uuid, mac or
    // host name), else a new one; then every command for it that was not PATCHed yet.
    public JsonObject Refresh(JsonObject body, int headerPollerId)
    {
        lock (gate)
        {
            int pid = Int(body["pollerId"]) is > 0 and var p ? p : headerPollerId;
            var key = new[] { "deviceId", "uuid", "macAddress", "hostName" }.Select(k => body[k]?.ToString())
                .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) ?? "";
            if (pid <= 0 && !state.Pollers.TryGetValue(key, out pid)) pid = state.Pollers.Values.Append(0).Max() + 1;
            if (key != "") state.Pollers[key] = pid;
            var list = new JsonArray();
            foreach (var e in state.Commands.Where(e => !e.Done && (e.PollerId == 0 || e.PollerId == pid)))
            {
                e.Command["pollerId"] = pid;
                list.Add(e.Command.DeepClone());
            }
            Save();
            var states = new JsonObject();
            foreach (var id in body["commandIds"] as JsonArray ?? [])
                if (Find(Int(id)) is { } known) states[Int(id).ToString()] = known.Command["state"]?.DeepClone();
            var answer = new JsonObject { ["pollerId"] = pid, ["commandIdsState"] = states, ["commandList"] = list };
            foreach (var k in new[] { "startUp", "osPlatform" }) if (body[k] != null) answer[k] = body[k]!.DeepClone();
            return answer;
        }
    }

    public JsonObject? Patch(int id, JsonObject body, int pollerId)
    {
        lock (gate)
        {
            if (Find(id) is not { } e) return null;
            e.States.Add(new JsonObject { ["time"] = DateTime.UtcNow.ToString("o"), ["pollerId"] = pollerId,
                ["state"] = body["state"]?.DeepClone(), ["result"] = body["result"]?.DeepClone() });
            e.Command["state"] = body["state"]?.DeepClone();
            e.Command["updatedTime"] = Now();
            e.Done = true;
            Save();
            return e.Command.DeepClone().AsObject();
        }
    }

    public JsonObject? Target(int id, int pollerId)
    {
        lock (gate)
        {
            if (Find(id) is not { } e) return null;
            var t = e.Target.DeepClone().AsObject();
            t["pollerId"] ??= e.PollerId > 0 ? e.PollerId : pollerId;
            return t;
        }
    }

    void Encrypt(JsonNode? n)
    {
        var children = n switch
        {
            JsonObject o => o.Select(p => p.Key).ToList().Select(k => (o[k], (Action<JsonNode>)(v => o[k] = v))),
            JsonArray a => Enumerable.Range(0, a.Count).Select(i => (a[i], (Action<JsonNode>)(v => a[i] = v))),
            _ => []
        };
        foreach (var (child, set) in children.ToList())
        {
            if (child is not JsonValue v || !v.TryGetValue(out string? s) || !s.StartsWith("encrypt:")) { Encrypt(child); continue; }
            using var aes = Aes.Create();
            aes.Key = aesKey;
            set(Convert.ToBase64String(aes.EncryptEcb(Encoding.UTF8.GetBytes(s[8..]), PaddingMode.PKCS7)));
        }
    }

    // ---- discovery progress, counted from the discovered-data uploads received: the distinct addresses
    // found (ciList) and missed (failedIpMap) per scan, as uploads repeat an address (ping, then final call)
    public void NoteDiscovered(JsonObject body)
    {
        var found = (body["ciList"] as JsonArray ?? []).Select(c => (c as JsonObject)?["ipAddress"]?.ToString() ?? c?.ToJsonString() ?? "");
        var missed = (body["failedIpMap"] as JsonObject ?? []).Select(p => p.Key);
        lock (gate)
        {
            if (!progress.TryGetValue(Int(body["pollerId"]), out var byUuid)) progress[Int(body["pollerId"])] = byUuid = new();
            string uuid = body["uuid"]?.ToString() ?? "";
            if (!byUuid.TryGetValue(uuid, out var seen)) byUuid[uuid] = seen = (new(), new());
            seen.Found.UnionWith(found);
            seen.Missed.UnionWith(missed);
        }
    }

    public JsonObject Progress(int pollerId)
    {
        lock (gate)
        {
            var list = new JsonArray((progress.GetValueOrDefault(pollerId) ?? new()).Select(kv => (JsonNode?)new JsonObject
                { ["uuid"] = kv.Key, ["discoveredAssets"] = kv.Value.Found.Count, ["notDiscoveredAssets"] = kv.Value.Missed.Count }).ToArray());
            return new JsonObject { ["totalCount"] = list.Count, ["objectList"] = list };
        }
    }

    // ---- files: <data>/files mirrors the paths under /api; a file at the path, or a folder holding it
    // (the file named by ?fileName= when there, else the first by name) -------------------------------
    public string? FindFile(string rest, string? wanted = null)
    {
        var p = Path.GetFullPath(Path.Combine(FilesDir, rest.Trim('/')));
        if (!p.StartsWith(FilesDir + Path.DirectorySeparatorChar)) return null;
        if (File.Exists(p)) return p;
        var files = Directory.Exists(p) ? Directory.GetFiles(p).Order().ToArray() : [];
        return files.FirstOrDefault(f => Path.GetFileName(f) == wanted) ?? files.FirstOrDefault();
    }

    public static string Sha256(string file) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file)));
    public static string? VersionIn(string? name) => name != null && Regex.Match(name, @"\d+(\.\d+){1,3}") is { Success: true } m ? m.Value : null;

    // GET /agentbuild/gethashcodes: "<platform>_<arch>_<type>" -> SHA-256 of each build under
    // files/agentbuild/download/<platform>/<arch>/<type> (the key RestService.DownloadSetupFile looks up).
    public JsonObject AgentHashCodes()
    {
        var root = Path.Combine(FilesDir, "agentbuild", "download");
        var result = new JsonObject();
        foreach (var p in Directory.Exists(root) ? Directory.EnumerateFileSystemEntries(root, "*", SearchOption.AllDirectories) : [])
            if (Path.GetRelativePath(root, p).Split(Path.DirectorySeparatorChar) is { Length: 3 } parts
                && FindFile(Path.GetRelativePath(FilesDir, p)) is { } f)
                result[string.Join("_", parts)] = Sha256(f);
        return result;
    }
}
