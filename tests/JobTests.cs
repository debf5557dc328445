using System.Text;
using GameServer;
using RPS.Client;
using RPS.Core;
using SelneRo.MiniGame;
using UnityEngine;
using UnityEngine.UI;
using XWorld.Framework;
using XWorld.Framework.Protocol;
using Xunit;

/// <summary>One short test for each job, through the program's own classes.</summary>
public class JobTests
{
    /// <summary>
    /// The downloader's error when the package has no files.txt.sig; Publisher writes none, so
    /// every download in these tests stops at that check.
    /// </summary>
    const string NoSignature = "缺少签名文件 files.txt.sig";

    [Fact]
    public void Lobby_lists_the_servers_game_and_random_match_hands_it_to_the_host()
    {
        string dir = Env.Fresh();
        using var server = Env.Server(dir);
        var go = new GameObject("lobby");
        var lobby = go.AddComponent<PcLobbySmokeLauncher>();
        // FreePort releases its port before returning, so nothing listens on this URL and the
        // first Enter Lobby is expected to fail.
        lobby.GatewayUrl = "ws://127.0.0.1:" + Env.FreePort() + "/ws";
        lobby.CdnBase = Env.CdnUrl(dir);
        Env.Run(() => GUI.lastScreen.Contains("<Enter Lobby>"));

        GUI.QueueClick("Enter Lobby");
        Env.Run(() => GUI.lastScreen.Contains("Status: connect failed"));
        // After a failed connect the lobby offers Enter Lobby again instead of staying stuck.
        Assert.Contains("<Enter Lobby>", GUI.lastScreen);
        // The pid query names the player to the server; the retry reuses the same launcher object.
        lobby.GatewayUrl = server.GatewayUrl + "?pid=1";
        GUI.QueueClick("Enter Lobby");
        // The line appears once the server's game list is shown: rps version 1 for exactly two
        // players.
        Env.Run(() => GUI.lastScreen.Contains("- rps v1 players 2-2"));
        GUI.QueueClick("Random Match");
        // Random Match ends in a MiniGameHost on the same GameObject, whose download stops at the
        // missing signature.
        Env.Run(() => Env.Logged("[MiniGameHost] 下载失败: " + NoSignature));
        Assert.NotNull(go.GetComponent<MiniGameHost>());
        Env.Destroy(go);
    }

    [Fact]
    public void Lobby_shows_a_server_error_and_ends_matching()
    {
        string dir = Env.Fresh();
        using var server = Env.Server(dir);
        var go = new GameObject("lobby");
        var lobby = go.AddComponent<PcLobbySmokeLauncher>();
        lobby.GatewayUrl = server.GatewayUrl;
        // AutoStart connects without a click, so the test waits only for the game list.
        lobby.AutoStart = true;
        Env.Run(() => GUI.lastScreen.Contains("- rps v1"));

        // The private matching flag is set directly so the lobby is mid-match when the error reply
        // comes back.
        Env.Set(lobby, "_matching", true);
        // A second channel wraps the lobby's own private socket just to send a request for a game
        // the server does not know; the reply still has to show up on the lobby's screen.
        new MiniGameNetChannel(Env.Get<XWebSocket>(lobby, "_socket")).SendFramework(
            FrameworkOpcode.SMatchRequest, new MatchRequestMsg { GameId = "snake", Version = 3 }.Encode());
        Env.Run(() => GUI.lastScreen.Contains("Status: server error 404: unknown game snake v3"));
        Assert.DoesNotContain("Matching:", GUI.lastScreen);
        // The trailing newline shows Random Match is drawn as a button again, not as a longer
        // label.
        Assert.Contains("<Random Match>\n", GUI.lastScreen);
        Env.Destroy(go);
    }

    [Fact]
    public void Direct_start_connects_and_hands_the_configured_game_to_the_host()
    {
        string dir = Env.Fresh();
        using var server = Env.Server(dir);
        var go = new GameObject("smoke");
        var smoke = go.AddComponent<PcMiniGameSmokeLauncher>();
        smoke.GatewayUrl = server.GatewayUrl;
        smoke.CdnBase = Env.CdnUrl(dir);
        Env.Run(() => GUI.lastScreen.Contains("<Start Smoke>"));

        GUI.QueueClick("Start Smoke");
        Env.Run(() => Env.Logged("[MiniGameHost] 下载失败: " + NoSignature));
        // The status line stays on screen after the host is added, naming the configured game and
        // version.
        Assert.Contains("Status: connected, entering rps v1", GUI.lastScreen);
        Assert.NotNull(go.GetComponent<MiniGameHost>());
        Env.Destroy(go);
    }

    [Fact]
    public void Download_reads_the_manifest_then_refuses_the_unsigned_package()
    {
        string dir = Env.Fresh();
        // Publish only writes files, so no server is needed for a plain download.
        Publisher.Publish(Path.Combine(dir, "cdn"));
        var (dl, ok) = Env.Download(dir);

        Assert.False(ok);
        Assert.Equal(NoSignature, dl.Error);
        Assert.Equal("RPS.Client.RpsGameClient", dl.Manifest.ClientEntryType);
        // The keys are sorted only to compare them with the two bundle names regardless of
        // dictionary order.
        Assert.Equal(new[] { Publisher.CodeAb, Publisher.ResAb }, dl.Manifest.Files.Keys.OrderBy(k => k));
    }

    [Fact]
    public void Package_folder_loads_the_client_code_and_its_ui_prefab()
    {
        // The returned package path already ends in a separator, as the string joins below show.
        string pkg = Publisher.Publish(Path.Combine(Env.Fresh(), "cdn"));
        var manifest = MiniGameManifest.ParseGameJson(File.ReadAllText(pkg + "game.json"));
        // game.json is parsed first and files.txt is added to that same manifest, as a download
        // does.
        manifest.LoadFilesList(File.ReadAllText(pkg + "files.txt"));

        var code = new MiniGameAssemblyLoader();
        // On failure the loader's Error text becomes the assertion message.
        Assert.True(code.Load(pkg, manifest), code.Error);
        Assert.Equal("RPS.Client.RpsGameClient", code.CreateClient().GetType().FullName);
        object prefab = null;
        // The callback is read straight after Load returns, so this load completes without running
        // a frame.
        new MiniGameAssetLoader(pkg, manifest).Load(Publisher.UiPrefabPath, a => prefab = a);
        Assert.Equal("UI_RockPaperScissors", Assert.IsType<GameObject>(prefab).name);
    }

    [Fact]
    public void Client_send_reaches_the_server_and_game_frames_come_back()
    {
        string dir = Env.Fresh();
        using var server = Env.Server(dir);
        // pid=7 fixes this player's id, which the MatchFound message must echo back.
        var sock = Env.Connect(server.GatewayUrl + "?pid=7");
        var net = new MiniGameNetChannel(sock);
        var game = new List<NetMessage>();
        var framework = new List<Frame>();
        net.OnGameMessage = game.Add;
        net.OnFrameworkFrame = framework.Add;
        // The context needs no asset loader here; its Send goes straight to the channel's game
        // sender.
        var ctx = new GameClientCtx(null, new UnityLogger(), net.SendGame, () => { });

        net.SendFramework(FrameworkOpcode.SMatchRequest, new MatchRequestMsg { GameId = "rps", Version = 1 }.Encode());
        // The first game message is the opening snapshot; by then exactly one framework frame,
        // MatchFound, has arrived.
        Env.Run(() => { net.Pump(); return game.Count == 1; });
        Assert.Equal(7, MatchFoundMsg.Decode(Assert.Single(framework).Payload).SelfPlayerId);
        // Opcode 1 with a one-byte choice is what the RPS client itself sends.
        ctx.Send(new NetMessage(1, new[] { (byte)Choice.Paper }));
        Env.Run(() => { net.Pump(); return game.Count == 2; });

        var reveal = new RpsLogic().Decode(game[1].Payload);
        Assert.Equal(RpsPhase.Reveal, reveal.Phase);
        // Slot 0 of the choices is this player's, the one who sent Paper.
        Assert.Equal(Choice.Paper, reveal.Choices[0]);
        sock.close();
    }

    [Fact]
    public void Rps_room_is_played_to_its_end_one_choice_a_round()
    {
        string dir = Env.Fresh();
        using var server = Env.Server(dir);
        var sock = Env.Connect(server.GatewayUrl + "?pid=7");
        var net = new MiniGameNetChannel(sock);
        var client = new RpsGameClient();
        var logic = new RpsLogic();
        var snapshots = new List<RpsState>();
        RoomEndMsg end = null;
        // After every game message the real client sees it, the snapshot is recorded, and Rock is
        // offered again; the client itself decides whether to send it, so one answer goes out a
        // round.
        net.OnGameMessage = m =>
        {
            client.OnNetMessage(m);
            snapshots.Add(logic.Decode(m.Payload));
            client.SubmitChoice(Choice.Rock);
        };
        net.OnFrameworkFrame = f => { if (f.Opcode == (ushort)FrameworkOpcode.SRoomEnd) end = RoomEndMsg.Decode(f.Payload); };
        client.OnEnter(new GameClientCtx(new UnityAssetLoader(), new UnityLogger(), net.SendGame, () => { }));

        net.SendFramework(FrameworkOpcode.SMatchRequest, new MatchRequestMsg { GameId = "rps", Version = 1 }.Encode());
        // The server plays two rounds, so the wait ends when the room-end frame arrives.
        Env.Run(() => { net.Pump(); return end != null; });

        var reveals = snapshots.FindAll(s => s.Phase == RpsPhase.Reveal);
        Assert.Equal(new[] { 1, 2 }, reveals.Select(s => s.Round));
        Assert.All(reveals, s => Assert.Equal(Choice.Rock, s.Choices[0]));
        var final = snapshots[^1];
        Assert.Equal(RpsPhase.Finished, final.Phase);
        // A higher score for slot 0 makes player 7 the winner, a lower one the AI, and a tie gives
        // 0; for example, scores 2 and 0 expect 7.
        int expected = final.Scores[0] > final.Scores[1] ? 7 : final.Scores[0] < final.Scores[1] ? Session.AiPlayerId : 0;
        Assert.Equal(expected, end.WinnerPlayerId);
        sock.close();
    }

    /// <summary>
    /// Records only whether the host called OnExit, so the dialog's button can be checked without a
    /// real game.
    /// </summary>
    sealed class FakeClient : IGameClient
    {
        public bool Exited;
        public void OnEnter(IGameClientCtx ctx) { }
        public void OnNetMessage(NetMessage msg) { }
        public void OnUpdate(float dt) { }
        public void OnExit() => Exited = true;
    }

    [Fact]
    public void Room_end_shows_the_result_dialog_and_ok_exits_the_game()
    {
        Env.Fresh();
        var go = new GameObject("host");
        var host = go.AddComponent<MiniGameHost>();
        // Room room-1 with self id 7; the dialog below compares each winner with that id.
        host.SetMatchInfo("room-1", 7);
        int exited = 0;
        host.OnGameExited = () => exited++;

        // Puts a fresh fake client in the host, feeds a room-end frame to the host's private
        // handler, reads the dialog's Title and Message, clicks its single button and runs one
        // frame so the dialog's destruction takes effect; the == null check relies on a destroyed
        // object comparing equal to null.
        string Show(int winner, string text)
        {
            var client = new FakeClient();
            Env.Set(host, "_client", client);
            Env.Call(host, "OnFrameworkFrame", new Frame(Channel.Framework, (ushort)FrameworkOpcode.SRoomEnd,
                new RoomEndMsg { WinnerPlayerId = winner, ResultBlob = Encoding.UTF8.GetBytes(text) }.Encode()));
            var dialog = Env.Get<GameObject>(host, "_resultDialog");
            var texts = dialog.GetComponentsInChildren<Text>(true);
            string shown = texts.Single(t => t.name == "Title").text + "|" + texts.Single(t => t.name == "Message").text;
            dialog.GetComponentsInChildren<Button>(true).Single().onClick.Invoke();
            PlayerLoop.RunFrame(0f);
            Assert.True(client.Exited);
            Assert.True(dialog == null);
            return shown;
        }

        // Winner 7 is this player; an empty result blob makes the message name the room instead.
        Assert.Equal("胜利|房间 room-1", Show(7, ""));
        // Winner 8 is another player, and a non-empty blob is shown as the message text.
        Assert.Equal("失败|You 0 : 2 AI", Show(8, "You 0 : 2 AI"));
        Assert.Equal("平局|You 1 : 1 AI", Show(0, "You 1 : 1 AI"));
        // Each of the three OK clicks raised OnGameExited once.
        Assert.Equal(3, exited);
        Env.Destroy(go);
    }

    [Fact]
    public void Discovery_finds_a_server_with_the_same_token_only()
    {
        string dir = Env.Fresh();
        // A fixed discovery port with token tok-a; both finders below listen at the same time.
        using var server = Env.Server(dir, discoveryPort: 48923, token: "tok-a");
        var same = new DevServerDiscovery("tok-a");
        var other = new DevServerDiscovery("tok-b");
        same.Begin(900);
        other.Begin(900);
        while (same.IsRunning || other.IsRunning) Thread.Sleep(20);

        // Only the finder with the same token reports the server, with its gateway URL.
        Assert.Equal(server.GatewayUrl, Assert.Single(same.TakeResults()).GatewayUrl);
        Assert.Empty(other.TakeResults());
    }

    [Fact]
    public void Asset_loader_loads_a_project_file_by_path_and_null_for_a_missing_one()
    {
        string dir = Env.Fresh();
        // Fresh set dataPath to project/Assets, so an Assets/ path resolves inside this folder.
        Directory.CreateDirectory(Path.Combine(dir, "project", "Assets", "Cfg"));
        File.WriteAllText(Path.Combine(dir, "project", "Assets", "Cfg", "shop.txt"), "hello");
        object loaded = null;
        new UnityAssetLoader().Load("Assets/Cfg/shop.txt", o => loaded = o);
        Assert.Equal("hello", Assert.IsType<TextAsset>(loaded).text);
        // The callback is given null for a missing file, overwriting the earlier TextAsset.
        new UnityAssetLoader().Load("Assets/Cfg/missing.txt", o => loaded = o);
        Assert.Null(loaded);
    }
}
