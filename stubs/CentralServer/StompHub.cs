// Stand-in for the central server, for local runs and tests: the websocket the poller opens at
// /api/public/mtdtsocket/{n}/{s}/websocket?mellanor=<handshake token> (Services/TwoWayCommunication.cs).
// SockJS framing: "o" on open, "h" heartbeats, a["<stomp frame>"] from the server, ["<stomp frame>"] from the client.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CentralServer;

public sealed class StompHub(Store store)
{
    sealed record Conn(WebSocket Ws, string Path, SemaphoreSlim SendLock, List<(string Id, string Destination)> Subscriptions);
    readonly List<Conn> conns = new();
    int messageId;

    public async Task Handle(HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; await ctx.Response.WriteAsync("Can \"Upgrade\" only to \"WebSocket\"."); return; }
        if (!store.HandshakeOk(ctx.Request.Query["mellanor"])) { ctx.Response.StatusCode = 401; return; }
        using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        var c = new Conn(ws, ctx.Request.Path + ctx.Request.QueryString, new SemaphoreSlim(1, 1), new());
        lock (conns) conns.Add(c);
        using var stop = new CancellationTokenSource();
        try
        {
            await Send(c, "o");
            _ = Task.Run(async () => { while (await Delay(stop.Token) && await Send(c, "h")) { } });
            var buffer = new byte[16384];
            var message = new MemoryStream();
            while (ws.State == WebSocketState.Open)
            {
                var r = await ws.ReceiveAsync(buffer, ctx.RequestAborted);
                if (r.MessageType == WebSocketMessageType.Close) { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", default); break; }
                message.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage) continue;
                var text = Encoding.UTF8.GetString(message.ToArray());
                message.SetLength(0);
                string[] frames;
                try { frames = JsonSerializer.Deserialize<string[]>(text) ?? []; } catch (JsonException) { frames = [text]; }
                foreach (var f in frames) await OnFrame(c, f);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
        finally { stop.Cancel(); lock (conns) conns.Remove(c); }
    }

    async Task<bool> Delay(CancellationToken stop)
    {
        try { await Task.Delay(TimeSpan.FromSeconds(store.HeartbeatSeconds), stop); return true; }
        catch (OperationCanceledException) { return false; }
    }

    // A STOMP frame: command line, header lines, blank line, body up to NUL. Each is recorded as a request.
    async Task OnFrame(Conn c, string frame)
    {
        var end = frame.IndexOf("\n\n", StringComparison.Ordinal);
        var head = (end < 0 ? frame : frame[..end]).Split('\n');
        var headers = new JsonObject();
        foreach (var line in head.Skip(1)) if (line.IndexOf(':') is var i and > 0) headers[line[..i]] = line[(i + 1)..];
        var command = head[0].Trim();
        store.Record("WS " + command, c.Path, headers, end < 0 ? "" : frame[(end + 2)..].TrimEnd('\0'), null, false);
        if (command is "CONNECT" or "STOMP") await Send(c, Frame("CONNECTED", [("version", "1.2"), ("heart-beat", "0,0")], ""));
        lock (c.Subscriptions)
        {
            if (command == "SUBSCRIBE") c.Subscriptions.Add((headers["id"]?.ToString() ?? "", headers["destination"]?.ToString() ?? ""));
            if (command == "UNSUBSCRIBE") c.Subscriptions.RemoveAll(s => s.Id == headers["id"]?.ToString());
        }
        if (headers["receipt"] is { } receipt) await Send(c, Frame("RECEIPT", [("receipt-id", receipt.ToString())], ""));
    }

    // Sends body as a STOMP MESSAGE to every subscription of every open connection; returns how many went out.
    public async Task<int> Push(string body)
    {
        int sent = 0;
        Conn[] open;
        lock (conns) open = conns.ToArray();
        foreach (var c in open)
        {
            (string Id, string Destination)[] subs;
            lock (c.Subscriptions) subs = c.Subscriptions.ToArray();
            foreach (var s in subs)
                if (await Send(c, Frame("MESSAGE", [("destination", s.Destination), ("subscription", s.Id),
                        ("message-id", Interlocked.Increment(ref messageId).ToString()),
                        ("content-length", Encoding.UTF8.GetByteCount(body).ToString())], body)))
                    sent++;
        }
        return sent;
    }

    static string Frame(string command, (string Key, string Value)[] headers, string body) =>
        "a" + JsonSerializer.Serialize(new[] { $"{command}\n{string.Concat(headers.Select(h => $"{h.Key}:{h.Value}\n"))}\n{body}\0" }, Store.Json);

    static async Task<bool> Send(Conn c, string text)
    {
        await c.SendLock.WaitAsync();
        try
        {
            if (c.Ws.State != WebSocketState.Open) return false;
            await c.Ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, default);
            return true;
        }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { return false; }
        finally { c.SendLock.Release(); }
    }
}
