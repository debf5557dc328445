/*
 * Checks, case by case, the rules the jobs rest on: which game.json and files.txt content the
 * manifest accepts, each refusal the downloader gives before or at the signature check, how
 * MiniGameNetChannel joins, limits and skips frames arriving over a real WebSocket, how the
 * launchers derive a stable pid from the stored profile, and when the RPS client may send a
 * choice. Pipe delivers exact byte sequences and pumps the channel once per push. Several tests
 * call Env.Fresh first because they depend on a clean log or data folder.
 */
using System.Text.RegularExpressions;
using GameServer;
using RPS.Client;
using RPS.Core;
using SelneRo.MiniGame;
using UnityEngine;
using XWorld.Framework;
using XWorld.Framework.Protocol;
using Xunit;

/// <summary>The rules the jobs rest on, related cases grouped.</summary>
public class RuleTests
{
    /// <summary>
    /// One entry per required field; a theory case builds the JSON from every entry except the one
    /// at its index.
    /// </summary>
    static readonly string[] RequiredFields =
        { "\"gameId\": \"g\"", "\"version\": 3", "\"clientEntryType\": \"T\"", "\"coreDll\": \"C\"", "\"clientDll\": \"L\"", "\"codeAb\": \"a.ab\"" };

    [Theory]
    [InlineData(0, "game.json 缺少 gameId")]
    [InlineData(1, "game.json version 必须为正")]
    [InlineData(2, "game.json 缺少 clientEntryType")]
    [InlineData(4, "game.json 缺少 coreDll/clientDll")]
    [InlineData(5, "game.json 缺少 codeAb")]
    public void Manifest_refuses_a_game_json_without_a_required_field(int missing, string error)
    {
        // For example missing = 0 joins the other five entries, giving a JSON without gameId.
        string json = "{" + string.Join(", ", RequiredFields.Where((_, i) => i != missing)) + "}";
        // StartsWith lets the message carry more text after the named field.
        Assert.StartsWith(error, Assert.Throws<FormatException>(() => MiniGameManifest.ParseGameJson(json)).Message);
    }

    [Fact]
    public void Manifest_takes_keys_not_values_and_reads_files_txt_lines()
    {
        // A value that spells a key name must not count, while the upper-case GAMEID key is still
        // read as gameId.
        var m = MiniGameManifest.ParseGameJson("{\"note\": \"gameId\", \"GAMEID\": \"g\", " + string.Join(", ", RequiredFields.Skip(1)) + ", \"assets\": [\"x.ab\", \"y.ab\"]}");
        Assert.Equal("g", m.GameId);
        Assert.Equal(new[] { "x.ab", "y.ab" }, m.Assets);

        // Each useful line is braces holding a quoted name, md5 and size; blank lines, {} and
        // lines without braces are skipped, the size big reads as 0, and a repeated name keeps its
        // later line.
        m.LoadFilesList("{'b.ab', 'm2', big},\n\n{}\nno braces, at, all\n{'a.ab', 'm1', 10},\n{'a.ab', 'm3', 5},\n");
        Assert.Equal(2, m.Files.Count);
        Assert.Equal(("m3", 5), (m.Files["a.ab"].Md5, m.Files["a.ab"].Size));
        Assert.Equal(0, m.Files["b.ab"].Size);
        // The digest lists name=md5; in name order, each entry ending with a semicolon.
        Assert.Equal("a.ab=m3;b.ab=m2;", m.Digest());
    }

    [Theory]
    [InlineData(null, null, "下载 game.json 失败")]
    [InlineData("\"clientEntryType\"", "\"entry\"", "game.json 解析失败: game.json 缺少 clientEntryType")]
    [InlineData("\"gameId\": \"rps\"", "\"gameId\": \"other\"", "game.json 与请求的 gameId/version 不符")]
    [InlineData("\"minFrameworkVersion\": 1", "\"minFrameworkVersion\": 2", "小游戏要求最小框架版本 2，当前框架 1")]
    [InlineData("", "", "清单签名验证失败，拒绝加载")]
    public void Download_refuses_before_and_at_the_signature_check(string from, string to, string error)
    {
        string dir = Env.Fresh();
        string pkg = Publisher.Publish(Path.Combine(dir, "cdn"));
        // A null from removes game.json, a non-empty from edits its text, and an empty one
        // replaces the signature with 512 zero bytes so the checks before it pass and the
        // signature check itself fails.
        if (from == null) File.Delete(pkg + "game.json");
        else if (from.Length > 0) File.WriteAllText(pkg + "game.json", File.ReadAllText(pkg + "game.json").Replace(from, to));
        else File.WriteAllBytes(pkg + "files.txt.sig", new byte[512]);

        var (dl, ok) = Env.Download(dir);
        Assert.False(ok);
        Assert.Equal(error, dl.Error);
        // No refusal leaves the code bundle in the local folder.
        Assert.False(File.Exists(dl.LocalDir + Publisher.CodeAb));
    }

    /// <summary>
    /// The payload counts up from 0, so its bytes can be matched with the end of the encoded frame.
    /// </summary>
    static byte[] GameFrame(ushort opcode, int payloadLength) =>
        FrameCodec.Encode(new Frame(Channel.Game, opcode, Enumerable.Range(0, payloadLength).Select(i => (byte)i).ToArray()));

    [Fact]
    public void Channel_joins_frames_however_the_bytes_are_split()
    {
        // a has a 300-byte payload and b an empty one; the pushes below cut both at odd places.
        byte[] a = GameFrame(5, 300), b = GameFrame(6, 0);
        using var pipe = new Pipe();
        // Two bytes are less than a header, so nothing is delivered.
        Assert.Equal(0, pipe.Push(a[..2]));
        Assert.Equal(0, pipe.Push(a[2..4]));
        // The rest of a completes it, while b's first byte waits in the buffer.
        Assert.Equal(1, pipe.Push(a[4..].Concat(b[..1]).ToArray()));
        // The rest of b and a whole second a come together, bringing the total to three.
        Assert.Equal(3, pipe.Push(b[1..].Concat(a).ToArray()));
        Assert.Equal(new ushort[] { 5, 6, 5 }, pipe.Got.Select(m => m.Opcode));
        // The last 300 bytes of the encoded frame are its payload.
        Assert.Equal(a[^300..], pipe.Got[2].Payload);
        Assert.Empty(pipe.Got[1].Payload);
    }

    [Theory]
    [InlineData(new byte[] { 1, 0, 0, 0x81, 0x80, 0x40 })]               // 1 MB + 1 payload
    [InlineData(new byte[] { 1, 0, 0, 0xFF, 0xFF, 0xFF, 0xFF, 0x1F })]   // past a uint in the fifth byte
    [InlineData(new byte[] { 1, 0, 0, 0x80, 0x80, 0x80, 0x80, 0x80, 0x01 })] // six length bytes
    public void Channel_drops_the_buffer_at_an_oversize_or_overflowing_length(byte[] header)
    {
        using var pipe = new Pipe();
        Assert.Equal(0, pipe.Push(header.Concat(GameFrame(7, 3)).ToArray()));
        Assert.Equal(1, pipe.Push(GameFrame(8, 3)));
        Assert.Equal(8, pipe.Got[0].Opcode);
    }

    [Fact]
    public void Channel_skips_a_malformed_frame_and_keeps_the_next()
    {
        Env.Fresh();
        using var pipe = new Pipe();
        var toHost = new List<Frame>();
        pipe.Net.OnFrameworkFrame = toHost.Add;
        // Channel 9, two opcode bytes, length 1 and a one-byte payload.
        byte[] unknownChannel = { 9, 1, 0, 1, 42 };
        // The bad frame is logged and skipped, while the game frame after it is still delivered
        // and nothing is passed on as a framework frame.
        Assert.Equal(1, pipe.Push(unknownChannel.Concat(GameFrame(3, 2)).ToArray()));
        Assert.Equal(3, pipe.Got[0].Opcode);
        Assert.Empty(toHost);
        Assert.True(Env.Logged("[MiniGameNetChannel] 畸形帧，丢弃"));
    }

    /// <summary>
    /// Calls the launcher's private static WithLocalPid by reflection, with the type standing for a
    /// static target.
    /// </summary>
    static string WithLocalPid(Type launcher, string url) => (string)Env.Call(launcher, "WithLocalPid", url);

    [Fact]
    public void Launchers_keep_the_pid_across_runs_and_replace_an_existing_one()
    {
        string dir = Env.Fresh();
        // An existing pid in any letter case is replaced where it stands, written in lower case,
        // and the other parameters keep their order.
        string url = WithLocalPid(typeof(PcLobbySmokeLauncher), "ws://h/ws?a=1&PID=5&b=2");
        string pid = Regex.Match(url, "pid=(\\d+)").Groups[1].Value;
        Assert.Equal("ws://h/ws?a=1&pid=" + pid + "&b=2", url);
        // Both launchers give the same pid on one profile, appended with ? or & as the URL needs.
        Assert.Equal("ws://h/ws?pid=" + pid, WithLocalPid(typeof(PcMiniGameSmokeLauncher), "ws://h/ws"));
        Assert.Equal("ws://h/ws?x=1&pid=" + pid, WithLocalPid(typeof(PcMiniGameSmokeLauncher), "ws://h/ws?x=1"));

        // Another run on another profile whose stored id differs, then this profile again.
        Application.persistentDataPath = Path.Combine(dir, "other");
        Directory.CreateDirectory(Application.persistentDataPath);
        // The stored LocalClientId of the other profile differs, so the pid derived from it must
        // differ too.
        File.WriteAllText(Path.Combine(Application.persistentDataPath, "xdata.txt"), "LocalClientId\tanother-id\n");
        Assert.DoesNotContain("pid=" + pid, WithLocalPid(typeof(PcLobbySmokeLauncher), "ws://h/ws"));
        Application.persistentDataPath = Path.Combine(dir, "data");
        // Going back to the first profile restores its earlier pid.
        Assert.Equal("ws://h/ws?pid=" + pid, WithLocalPid(typeof(PcLobbySmokeLauncher), "ws://h/ws"));
    }

    /// <summary>
    /// A snapshot with only round and phase set, in the server's own encoding.
    /// </summary>
    static NetMessage Snapshot(int round, RpsPhase phase) =>
        new NetMessage(1, Session.EncodeSnapshot(new RpsState { Round = round, Phase = phase }));

    [Fact]
    public void Rps_client_sends_one_choice_a_round_and_none_before_a_snapshot()
    {
        Env.Fresh();
        var sent = new List<byte>();
        var client = new RpsGameClient();
        // The sender asserts each message carries a single choice byte.
        client.OnEnter(new GameClientCtx(new UnityAssetLoader(), new UnityLogger(), m => sent.Add(Assert.Single(m.Payload)), () => { }));

        // No snapshot yet, so this choice is not sent.
        client.SubmitChoice(Choice.Rock);
        client.OnNetMessage(Snapshot(1, RpsPhase.Choose));
        client.SubmitChoice(Choice.Paper);
        // Only the first choice of round 1 goes out; the second is ignored.
        client.SubmitChoice(Choice.Rock);
        // The same round again does not allow another choice.
        client.OnNetMessage(Snapshot(1, RpsPhase.Choose));
        client.SubmitChoice(Choice.Rock);
        // In the reveal phase no choice is sent.
        client.OnNetMessage(Snapshot(1, RpsPhase.Reveal));
        client.SubmitChoice(Choice.Rock);
        Assert.Equal(new[] { (byte)Choice.Paper }, sent);

        // A new round allows exactly one more choice.
        client.OnNetMessage(Snapshot(2, RpsPhase.Choose));
        client.SubmitChoice(Choice.Scissors);
        Assert.Equal(new[] { (byte)Choice.Paper, (byte)Choice.Scissors }, sent);
    }
}
