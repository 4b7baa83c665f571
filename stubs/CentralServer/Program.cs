// Stand-in for the central server that the poller (001_DiscoveryService) talks to, for local runs and tests.
// It makes up no results: tokens and poller ids are issued fresh, commands and targets are the ones a tester
// queues, files are the ones a tester puts in <data>/files, and every other answer is built from the request.
// Every request is recorded in <data>/requests.jsonl. Settings and use: README.md beside this file.
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using CentralServer;
using Microsoft.AspNetCore.WebUtilities;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
foreach (var url in (builder.Configuration["urls"] ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
    if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Host != "127.0.0.1")
        throw new InvalidOperationException($"The central-server stand-in listens on 127.0.0.1 only, not '{url}'.");
builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null);
builder.Services.Configure<Microsoft.AspNetCore.Http.Features.FormOptions>(o => o.MultipartBodyLengthLimit = long.MaxValue);
var store = new Store(builder.Configuration);
var hub = new StompHub(store);
var app = builder.Build();
app.UseWebSockets();

// Record every request but reads of the record itself; gzip bodies are unpacked.
app.Use(async (ctx, next) =>
{
    var req = ctx.Request;
    if (req.Path == "/_stub/requests") { await next(); return; }
    req.EnableBuffering();
    var raw = new MemoryStream();
    await req.Body.CopyToAsync(raw);
    req.Body.Position = 0;
    var bytes = raw.ToArray();
    bool gzip = bytes is [0x1f, 0x8b, ..];
    try { if (gzip) { var o = new MemoryStream(); new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress).CopyTo(o); bytes = o.ToArray(); } }
    catch (InvalidDataException) { gzip = false; }
    var body = ctx.Items["body"] = bytes.Length == 0 ? null : Encoding.UTF8.GetString(bytes);
    var headers = new JsonObject(req.Headers.Select(h => KeyValuePair.Create(h.Key, (JsonNode?)h.Value.ToString())));
    var path = req.Path + req.QueryString;
    bool ws = ctx.WebSockets.IsWebSocketRequest;
    if (ws) store.Record(req.Method, path, headers, (string?)body, 101, gzip);
    await next();
    if (!ws) store.Record(req.Method, path, headers, (string?)body, ctx.Response.StatusCode, gzip);
});

// Failures a tester asked for (POST /_stub/fail): the next requests whose path ends so get that status and headers.
var failures = new List<(string Path, int Status, JsonObject? Headers)>();
app.Use(async (ctx, next) =>
{
    (string Path, int Status, JsonObject? Headers) failure = default;
    lock (failures)
    {
        int i = failures.FindIndex(f => ctx.Request.Path.Value!.EndsWith(f.Path, StringComparison.OrdinalIgnoreCase));
        if (i >= 0) { failure = failures[i]; failures.RemoveAt(i); }
    }
    if (failure.Path == null) { await next(); return; }
    if (failure.Status == 0) { ctx.Abort(); return; }   // status 0: the connection drops, as from a server that is down
    ctx.Response.StatusCode = failure.Status;
    foreach (var h in failure.Headers ?? new JsonObject()) ctx.Response.Headers[h.Key] = h.Value?.ToString();
});

string? Body(HttpContext ctx) => ctx.Items["body"] as string;
JsonNode? Parse(string? text) { try { return text == null ? null : JsonNode.Parse(text); } catch (System.Text.Json.JsonException) { return text; } }
JsonObject BodyObject(HttpContext ctx) => Parse(Body(ctx)) as JsonObject ?? new JsonObject();
int PollerIdHeader(HttpContext ctx) => int.TryParse(ctx.Request.Headers["pollerId"], out var p) ? p : 0;
string Rest(HttpContext ctx) => ctx.Request.Path.Value!["/api".Length..];
IResult Json(JsonNode? n, int status = 200) => Results.Content(n?.ToJsonString(Store.Json) ?? "null", "application/json", Encoding.UTF8, status);
IResult Error(int status, string error, string message) => Json(new JsonObject { ["error"] = error, ["error_description"] = message }, status);
IResult Unauthorized() => Error(401, "invalid_token", "Missing, unknown or expired bearer token");
bool Authed(HttpContext ctx) => store.BearerOk(ctx.Request.Headers.Authorization.ToString());
IResult SendFile(string f) => Results.File(f, "application/octet-stream", Path.GetFileName(f));
IResult? Override(HttpContext ctx) => store.FindFile(Rest(ctx), ctx.Request.Query["fileName"]) is { } f ? SendFile(f) : null;

// A file where <data>/files has one; a download with no file is a 404; anything else gets back JSON built
// from what it sent (method, path, query, Authorization, pollerId, body, multipart files saved to <data>/uploads).
async Task<IResult> Echo(HttpContext ctx)
{
    if (Override(ctx) is { } file) return file;
    var rest = Rest(ctx);
    var segments = rest.Split('/', StringSplitOptions.RemoveEmptyEntries);
    if (segments.Any(s => s.StartsWith("download", StringComparison.OrdinalIgnoreCase) || s == "patchfile") && segments[^1] != "size")
        return Error(404, "not_found", $"No file at files{rest} under {store.DataDir}");
    var echo = new JsonObject { ["method"] = ctx.Request.Method, ["path"] = ctx.Request.Path.Value,
        ["query"] = new JsonObject(ctx.Request.Query.Select(q => KeyValuePair.Create(q.Key, (JsonNode?)q.Value.ToString()))),
        ["authorization"] = ctx.Request.Headers.Authorization.ToString(), ["pollerId"] = ctx.Request.Headers["pollerId"].ToString(),
        ["contentType"] = ctx.Request.ContentType, ["body"] = Parse(Body(ctx)) };
    if (ctx.Request.ContentType?.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase) == true)
    {
        var form = await ctx.Request.ReadFormAsync();
        var saved = new JsonArray();
        foreach (var f in form.Files)
        {
            var to = Path.Combine(store.UploadsDir, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Path.GetFileName(f.FileName)}");
            await using (var s = File.Create(to)) await f.CopyToAsync(s);
            saved.Add(new JsonObject { ["name"] = f.Name, ["fileName"] = f.FileName, ["length"] = f.Length, ["savedAs"] = to });
        }
        echo["files"] = saved;
        echo["form"] = new JsonObject(form.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value.ToString())));
    }
    if (HttpMethods.IsPost(ctx.Request.Method) && (rest.EndsWith("/discoveredData") || rest == "/poller/discovery/data")
        && echo["body"] is JsonObject discovered)
        store.NoteDiscovered(discovered);
    return Json(echo);
}

var api = app.MapGroup("/api");

// RestService.GetToken: Basic <secure_auth>, body "grant_type=client_credentials" under a JSON content type.
api.MapPost("/oauth/token", (HttpContext ctx) =>
{
    if (!store.BasicOk(ctx.Request.Headers.Authorization.ToString())) return Error(401, "unauthorized", "Bad client credentials");
    var form = QueryHelpers.ParseQuery(Body(ctx) ?? "");
    var grant = form["grant_type"].ToString();
    if (grant is not ("client_credentials" or "password")) return Error(400, "unsupported_grant_type", $"grant_type '{grant}'");
    var (token, seconds) = store.NewToken();
    var answer = new JsonObject { ["access_token"] = token, ["token_type"] = "bearer", ["expires_in"] = seconds, ["jti"] = Guid.NewGuid().ToString() };
    if (form.TryGetValue("scope", out var scope)) answer["scope"] = scope.ToString();
    return Json(answer);
});

api.MapGet("/socket/handshake-token", (HttpContext ctx) =>
    Authed(ctx) ? Json(new JsonObject { ["token"] = store.NewHandshakeToken() }) : Unauthorized());

api.MapGet("/asset/poller/config", (HttpContext ctx) => !Authed(ctx) ? Unauthorized() : Json(new JsonObject
    { ["id"] = PollerIdHeader(ctx), ["updatedById"] = 0, ["updatedTime"] = store.ConfigUpdated, ["refreshCycle"] = store.RefreshCycle }));

api.MapPost("/poller/refresh", (HttpContext ctx) =>
{
    if (!Authed(ctx)) return Unauthorized();
    store.ImportCommandFiles();
    return Json(store.Refresh(BodyObject(ctx), PollerIdHeader(ctx)));
});

api.MapMethods("/pollercommand/{id:int}", ["PATCH"], (HttpContext ctx, int id) => !Authed(ctx) ? Unauthorized()
    : store.Patch(id, BodyObject(ctx), PollerIdHeader(ctx)) is { } c ? Json(c) : Error(404, "not_found", $"No command {id}"));

api.MapGet("/poller/command/tagret/{id:int}", (HttpContext ctx, int id) => !Authed(ctx) ? Unauthorized()
    : store.Target(id, PollerIdHeader(ctx)) is { } t ? Json(t) : Error(404, "not_found", $"No command {id}"));

api.MapGet("/poller/discoveryprogress/{pollerId:int}", (HttpContext ctx, int pollerId) => Override(ctx) ?? Json(store.Progress(pollerId)));
api.MapGet("/agentbuild/gethashcodes", (HttpContext ctx) => Override(ctx) ?? Json(store.AgentHashCodes()));

// Gzip answers with no Content-Encoding header: the poller unpacks them itself (Utils/Compression.DeCompress).
IResult Gzipped(HttpContext ctx, string empty)
{
    var bytes = store.FindFile(Rest(ctx)) is { } f ? File.ReadAllBytes(f) : Encoding.UTF8.GetBytes(empty);
    if (bytes is not [0x1f, 0x8b, ..])
    {
        var o = new MemoryStream();
        using (var gz = new GZipStream(o, CompressionLevel.Optimal)) gz.Write(bytes);
        bytes = o.ToArray();
    }
    return Results.Bytes(bytes, "application/octet-stream");
}
api.MapGet("/asset/snmpdata/compressed", (HttpContext ctx) => Gzipped(ctx, "{}"));
api.MapGet("/poller/queries/compressed/{os}", (HttpContext ctx) => Gzipped(ctx, "[]"));

// Versions and checksums of the builds a tester put in <data>/files.
api.MapGet("/pollerbuild/version/{os}/{arch}", async (HttpContext ctx, string os, string arch) =>
    Override(ctx) ?? (Store.VersionIn(Path.GetFileName(store.FindFile($"pollerbuild/download/{os}/{arch}"))) is { } v
        ? Json(new JsonObject { ["platform"] = os, ["version"] = v }) : await Echo(ctx)));

api.MapGet("/agentbuild/version/{os}/{arch}/{type}", async (HttpContext ctx, string os, string arch, string type) =>
    Override(ctx) ?? (Store.VersionIn(Path.GetFileName(store.FindFile($"agentbuild/download/{os}/{arch}/{type}"))) is { } v
        ? Json(new JsonObject { ["platform"] = os, ["architecture"] = arch, ["agentType"] = type, ["version"] = v }) : await Echo(ctx)));

api.MapGet("/discovery/go-executor/version-details/{os}/{arch}", async (HttpContext ctx, string os, string arch) =>
{
    if (Override(ctx) is { } file) return file;
    if (store.FindFile($"discovery/download/pattern-executor/{os}/{arch}") is not { } exe) return await Echo(ctx);
    var details = new JsonObject { ["platform"] = os, ["architecture"] = arch, ["go-executor-checksum"] = Store.Sha256(exe) };
    if (Store.VersionIn(Path.GetFileName(store.FindFile($"discovery/download/go-runtime/{os}/{arch}"))) is { } rv)
        details["go-runtime-version"] = rv;
    return Json(details);
});

api.Map("/public/mtdtsocket/{n}/{s}/websocket", hub.Handle);
api.Map("/{**rest}", (Delegate)Echo);

// ---- tester control ---------------------------------------------------------------------------------
app.MapGet("/_stub/requests", (string? path, long? since) => Results.Content("[" + string.Join(",\n", store.Requests()
    .Where(l => JsonNode.Parse(l) is { } r && (since == null || (long)r["n"]! > since)
        && (path == null || r["path"]!.ToString().Contains(path, StringComparison.OrdinalIgnoreCase)))) + "]", "application/json"));

app.MapGet("/_stub/commands", () => Json(store.Commands()));

app.MapPost("/_stub/commands", async (HttpContext ctx) =>
{
    var node = Parse(Body(ctx));
    var commands = (node is JsonArray a ? a.ToArray() : [node]).OfType<JsonObject>().ToList();
    if (commands.Count == 0) return Error(400, "bad_request", "Send a command object or an array of them");
    var queued = new JsonArray(commands.Select(c => (JsonNode?)store.Queue((JsonObject)c.DeepClone()).Command.DeepClone()).ToArray());
    return Json(new JsonObject { ["queued"] = queued, ["pushed"] = await hub.Push("EXECUTE_POLLER_TASK") });
});

app.MapPost("/_stub/fail", (HttpContext ctx) =>   // {"path":"/oauth/token","status":401,"count":2,"headers":{...}}
{
    var f = BodyObject(ctx);
    lock (failures)
        for (int i = 0; i < ((int?)f["count"] ?? 1); i++)
            failures.Add(((string)f["path"]!, (int)f["status"]!, f["headers"]?.DeepClone() as JsonObject));
    return Json(f);
});

app.MapPost("/_stub/push", async (HttpContext ctx) => { return Json(new JsonObject { ["pushed"] = await hub.Push(Body(ctx) ?? "") }); });

_ = Task.Run(async () =>   // commands dropped in <data>/commands are picked up within 2 s
{
    using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
    try { while (await timer.WaitForNextTickAsync(app.Lifetime.ApplicationStopping)) if (store.ImportCommandFiles() > 0) await hub.Push("EXECUTE_POLLER_TASK"); }
    catch (OperationCanceledException) { }
});

app.Logger.LogInformation("Central-server stand-in: data in {DataDir}", store.DataDir);
app.Run();
