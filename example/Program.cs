// The start: does Unity's part for the two PC launchers, and runs DevServerDiscovery.
//   dotnet run --project example -- lobby|smoke [--gateway URL] [--cdn URL] [--game ID] [--version N]
//       [--data DIR] [--seconds N]
//   dotnet run --project example -- discover TOKEN
// Each line typed on standard input is a click on the launcher's button with that label.
using System;
using System.Collections.Generic;
using System.Threading;
using SelneRo.MiniGame;
using UnityEngine;

if (args.Length == 2 && args[0] == "discover")
{
    var discovery = new DevServerDiscovery(args[1]);
    discovery.Begin();
    while (discovery.IsRunning) Thread.Sleep(50);
    var found = discovery.TakeResults();
    Console.WriteLine("found " + found.Count + " server(s)");
    foreach (var server in found) Console.WriteLine("  " + server.GatewayUrl);
    return 0;
}
if (args.Length == 0 || (args[0] != "lobby" && args[0] != "smoke") || args.Length % 2 == 0)
{
    Console.Error.WriteLine("usage: PcPlayer lobby|smoke [--gateway URL] [--cdn URL] [--game ID] [--version N] [--data DIR] [--seconds N]\n       PcPlayer discover TOKEN");
    return 2;
}
var options = new Dictionary<string, string>();
for (int i = 1; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];
string Option(string name, string fallback) => options.TryGetValue(name, out var v) ? v : fallback;

Application.persistentDataPath = Option("data", Application.persistentDataPath);
// As Unity loads a scene: a GameObject with the launcher, its public fields set as the inspector would.
var go = new GameObject(args[0] == "lobby" ? "PcLobby" : "PcMiniGameSmoke");
if (args[0] == "lobby")
{
    var lobby = go.AddComponent<PcLobbySmokeLauncher>();
    lobby.AutoStart = true;
    lobby.GatewayUrl = Option("gateway", lobby.GatewayUrl);
    lobby.CdnBase = Option("cdn", lobby.CdnBase);
}
else
{
    var smoke = go.AddComponent<PcMiniGameSmokeLauncher>();
    smoke.AutoStart = true;
    smoke.GatewayUrl = Option("gateway", smoke.GatewayUrl);
    smoke.CdnBase = Option("cdn", smoke.CdnBase);
    smoke.GameId = Option("game", smoke.GameId);
    smoke.Version = int.Parse(Option("version", smoke.Version.ToString()));
}
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null)
        if (line.Trim().Length > 0) GUI.QueueClick(line.Trim());
}) { IsBackground = true }.Start();
double seconds = double.Parse(Option("seconds", "0"));
PlayerLoop.RunUntil(() => false, seconds > 0 ? seconds : double.PositiveInfinity, 33);
return 0;
