using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using GameServer;
using SelneRo.MiniGame;
using UnityEngine;
using XWorld.Framework;
using Xunit;

// The engine stand-in has one player loop, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Env
{
    /// <summary>
    /// Filled from the engine log for the whole run and cleared by Fresh; every access takes the
    /// lock on the list.
    /// </summary>
    static readonly List<string> logs = new();

    static Env()
    {
        Application.logMessageReceived += (message, _, _) => { lock (logs) logs.Add(message); };
    }

    /// <summary>A fresh folder for one test, with its own persistentDataPath and project folder.</summary>
    public static string Fresh()
    {
        // A new, uniquely named folder, so runs do not see each other's files.
        string dir = Directory.CreateTempSubdirectory("minigame-test-").FullName;
        Application.persistentDataPath = Path.Combine(dir, "data");
        Application.dataPath = Path.Combine(dir, "project", "Assets");
        lock (logs) logs.Clear();
        return dir;
    }

    public static bool Logged(string text)
    {
        lock (logs) return logs.Exists(l => l.Contains(text));
    }

    public static int FreePort()
    {
        // Port 0 lets the system choose a free port, which is read back and then released.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static StandInServer Server(string dir, int discoveryPort = 0, string token = "dev")
    {
        // Two rounds match the reveal checks in the tests; a long choose time keeps each round
        // open until the client answers, and the short waits keep the tests quick.
        var server = new StandInServer(new ServerOptions
        {
            Port = FreePort(), Cdn = Path.Combine(dir, "cdn"), DiscoveryPort = discoveryPort, Token = token,
            Rounds = 2, ChooseMs = 5000, RevealMs = 50, MatchWaitMs = 50,
        });
        server.Start();
        return server;
    }

    /// <summary>
    /// A file URI ending in a slash, so file names can be appended to it.
    /// </summary>
    public static string CdnUrl(string dir) => new Uri(Path.Combine(dir, "cdn") + "/").AbsoluteUri;

    /// <summary>Runs MiniGameDownloader for rps v1 from the test's CDN folder to its end.</summary>
    public static (MiniGameDownloader, bool) Download(string dir)
    {
        var dl = new MiniGameDownloader(CdnUrl(dir), "rps", 1);
        bool? ok = null;
        // The result stays null until the coroutine reports it, which the loop below waits for.
        XWCoroutine.StartCo(dl.Run(r => ok = r));
        Run(() => ok != null);
        return (dl, ok.Value);
    }

    public static void Run(Func<bool> done, double seconds = 10) =>
        Assert.True(PlayerLoop.RunUntil(done, seconds), "timed out");

    public static XWebSocket Connect(string url)
    {
        XWebSocket sock = null;
        string error = null;
        // The callback gets either a socket or an error; whichever comes first ends the wait.
        new XWebSocket().Connect(url, (s, e) => { sock = s; error = e; });
        Run(() => sock != null || error != null);
        Assert.Null(error);
        return sock;
    }

    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// A Type target means a static method, invoked without an instance.
    /// </summary>
    public static object Call(object target, string method, params object[] args) =>
        (target as Type ?? target.GetType()).GetMethod(method, Any).Invoke(target is Type ? null : target, args);

    /// <summary>
    /// Looks only at fields declared on the runtime type, so a private field of a base class is not
    /// found.
    /// </summary>
    public static T Get<T>(object target, string field) => (T)target.GetType().GetField(field, Any).GetValue(target);

    public static void Set(object target, string field, object value) => target.GetType().GetField(field, Any).SetValue(target, value);

    public static void Destroy(GameObject go)
    {
        // Destruction is deferred, so one frame runs to complete it.
        UnityEngine.Object.Destroy(go);
        PlayerLoop.RunFrame(0f);
    }
}

/// <summary>A WebSocket server that sends the bytes a test gives it, one message a push, to a
/// MiniGameNetChannel that is pumped once the message has arrived.</summary>
sealed class Pipe : IDisposable
{
    readonly HttpListener _http = new();
    readonly WebSocket _server;
    readonly XWebSocket _sock;
    public readonly MiniGameNetChannel Net;
    public readonly List<NetMessage> Got = new();

    public Pipe()
    {
        int port = Env.FreePort();
        _http.Prefixes.Add($"http://127.0.0.1:{port}/");
        _http.Start();
        // Accepting starts before the connect so the handshake can finish; Result blocks until the
        // server side exists.
        var accepting = Task.Run(async () => (await (await _http.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket);
        _sock = Env.Connect($"ws://127.0.0.1:{port}/");
        _server = accepting.Result;
        Net = new MiniGameNetChannel(_sock) { OnGameMessage = Got.Add };
    }

    public int Push(byte[] bytes)
    {
        // Each push goes out as one binary message; the channel is pumped once after it arrives,
        // and the count of all frames delivered so far is returned.
        _server.SendAsync(bytes, WebSocketMessageType.Binary, true, default).Wait();
        Env.Run(_sock.isDataRecv);
        Net.Pump();
        return Got.Count;
    }

    public void Dispose()
    {
        _sock.close();
        _http.Close();
    }
}
