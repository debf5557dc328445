// Stand-in for the game's server: the WebSocket gateway (game list, random match, match
// request, rps rooms against an AI seat) and the dev discovery answer on loopback.
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using XWorld.Framework.Protocol;

namespace GameServer;

public sealed class ServerOptions
{
    public int Port = 5005;
    public string Cdn = "CDN/minigame";
    public string Token = "dev";
    /// <summary>0 answers no discovery queries.</summary>
    public int DiscoveryPort = 48923;
    public int Rounds = 3;
    public int ChooseMs = 5000;
    public int RevealMs = 2000;
    /// <summary>How long a match waits before AI fills the second seat.</summary>
    public int MatchWaitMs = 1000;
}

public sealed class StandInServer : IDisposable
{
    readonly HttpListener _http = new HttpListener();
    readonly CancellationTokenSource _cts = new CancellationTokenSource();
    UdpClient _udp;

    public StandInServer(ServerOptions options) { Options = options; }

    public ServerOptions Options { get; }
    public string GatewayUrl => $"ws://127.0.0.1:{Options.Port}/ws";
    public List<GameInfoMsg> Games { get; } = new List<GameInfoMsg>();

    public void Start()
    {
        Publisher.Publish(Options.Cdn);
        Games.Add(new GameInfoMsg { GameId = Publisher.GameId, Version = Publisher.Version, MinPlayers = 2, MaxPlayers = 2 });
        _http.Prefixes.Add($"http://127.0.0.1:{Options.Port}/");
        _http.Start();
        _ = AcceptLoop();
        if (Options.DiscoveryPort > 0)
        {
            _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, Options.DiscoveryPort));
            _ = DiscoveryLoop();
        }
    }

    async Task AcceptLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try { ctx = await _http.GetContextAsync(); }
            catch (Exception) { return; }
            if (!ctx.Request.IsWebSocketRequest || ctx.Request.Url.AbsolutePath != "/ws")
            {
                ctx.Response.StatusCode = 404;
                ctx.Response.Close();
                continue;
            }
            int.TryParse(ctx.Request.QueryString["pid"], out int pid);
            _ = Serve(ctx, pid);
        }
    }

    async Task Serve(HttpListenerContext ctx, int pid)
    {
        try
        {
            WebSocket ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
            Console.WriteLine($"[server] pid {pid} connected");
            await new Session(this, ws, pid, _cts.Token).Run();
            Console.WriteLine($"[server] pid {pid} left");
        }
        catch (Exception e) { Console.WriteLine($"[server] pid {pid}: {e.Message}"); }
    }

    async Task DiscoveryLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            UdpReceiveResult got;
            try { got = await _udp.ReceiveAsync(_cts.Token); }
            catch (OperationCanceledException) { return; }
            catch (SocketException) { continue; }
            var query = default(DevDiscoveryQuery);
            if (!DevDiscoveryCodec.TryDecodeQuery(got.Buffer, ref query) || query.ProtoVersion != 1u || query.Token != Options.Token)
                continue;
            byte[] reply = DevDiscoveryCodec.EncodeReply(new DevDiscoveryReply
            {
                ProtoVersion = 1u, Nonce = query.Nonce, Token = query.Token, GatewayUrl = GatewayUrl,
            });
            await _udp.SendAsync(reply, got.RemoteEndPoint, _cts.Token);
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _http.Close();
        _udp?.Dispose();
    }
}
