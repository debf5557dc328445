// Stand-in for the game's server: publishes the rps package into the CDN folder, then runs the
// gateway and the dev discovery answer until stopped.
//   dotnet run --project stubs/GameServer -- [--port 5005] [--cdn CDN/minigame] [--token dev]
//       [--discovery-port 48923] [--rounds 3] [--choose-ms 5000] [--reveal-ms 2000] [--match-wait-ms 1000]
using GameServer;

var o = new ServerOptions();
for (int i = 0; i + 1 < args.Length; i += 2)
{
    string v = args[i + 1];
    switch (args[i])
    {
        case "--port": o.Port = int.Parse(v); break;
        case "--cdn": o.Cdn = v; break;
        case "--token": o.Token = v; break;
        case "--discovery-port": o.DiscoveryPort = int.Parse(v); break;
        case "--rounds": o.Rounds = int.Parse(v); break;
        case "--choose-ms": o.ChooseMs = int.Parse(v); break;
        case "--reveal-ms": o.RevealMs = int.Parse(v); break;
        case "--match-wait-ms": o.MatchWaitMs = int.Parse(v); break;
        default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
    }
}
using var server = new StandInServer(o);
server.Start();
Console.WriteLine($"[server] published rps v1 to {Path.GetFullPath(o.Cdn)} (unsigned)");
Console.WriteLine($"[server] gateway {server.GatewayUrl}?pid=N, discovery token '{o.Token}' on 127.0.0.1:{o.DiscoveryPort}");
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
await stopped.Task;
return 0;
