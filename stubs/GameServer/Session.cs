// Stand-in for the game's server: one player's connection, one frame a WebSocket message, and
// the rps room it plays against an AI seat.
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using RPS.Core;
using XWorld.Framework;
using XWorld.Framework.Protocol;

namespace GameServer;

public sealed class Session(StandInServer server, WebSocket ws, int pid, CancellationToken stop)
{
    /// <summary>The AI seat's player id, outside the range the clients' ids fold into.</summary>
    public const int AiPlayerId = 2000000001;

    readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
    readonly CancellationTokenSource _cts = CancellationTokenSource.CreateLinkedTokenSource(stop);
    TaskCompletionSource<Choice> _choice;
    int _rooms;

    public async Task Run()
    {
        var buffer = new byte[64 * 1024];
        var message = new MemoryStream();
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                var r = await ws.ReceiveAsync(buffer, _cts.Token);
                if (r.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage) continue;
                byte[] data = message.ToArray();
                message.SetLength(0);
                Frame frame;
                try { frame = FrameCodec.Decode(data); }
                catch (FormatException) { continue; }
                await Handle(frame);
            }
        }
        catch (Exception e) when (e is OperationCanceledException || e is WebSocketException) { }
        finally { _cts.Cancel(); }
    }

    async Task Handle(Frame frame)
    {
        if (frame.Channel == Channel.Game)
        {
            // The player's choice: opcode 1, one byte.
            if (frame.Opcode == 1 && frame.Payload.Length == 1 && frame.Payload[0] >= 1 && frame.Payload[0] <= 3)
                _choice?.TrySetResult((Choice)frame.Payload[0]);
            return;
        }
        switch ((FrameworkOpcode)frame.Opcode)
        {
            case FrameworkOpcode.C2S_GetGameList:
                await Send(Channel.Framework, (ushort)FrameworkOpcode.S2C_GameListResponse, new GameListResponseMsg { Games = server.Games }.Encode());
                break;
            case FrameworkOpcode.C2S_RandomMatchReq:
                if (server.Games.Count == 0) { await Error(404, "no games published"); break; }
                GameInfoMsg game = server.Games[Random.Shared.Next(server.Games.Count)];
                await Send(Channel.Framework, (ushort)FrameworkOpcode.S2C_MatchAssigned, new MatchAssignedMsg { GameId = game.GameId, Version = game.Version }.Encode());
                _ = PlayRoom();
                break;
            case FrameworkOpcode.SMatchRequest:
                var req = MatchRequestMsg.Decode(frame.Payload);
                if (!server.Games.Exists(g => g.GameId == req.GameId && g.Version == req.Version))
                    await Error(404, $"unknown game {req.GameId} v{req.Version}");
                else
                    _ = PlayRoom();
                break;
        }
    }

    Task Error(int code, string text) =>
        Send(Channel.Framework, (ushort)FrameworkOpcode.S2C_FrameworkError, new ErrorMsg { Code = code, Message = text }.Encode());

    async Task Send(Channel channel, ushort opcode, byte[] payload)
    {
        await _sendLock.WaitAsync();
        try { await ws.SendAsync(FrameCodec.Encode(new Frame(channel, opcode, payload)), WebSocketMessageType.Binary, true, _cts.Token); }
        finally { _sendLock.Release(); }
    }

    async Task PlayRoom()
    {
        try
        {
            ServerOptions o = server.Options;
            string roomId = $"rps-{pid}-{Interlocked.Increment(ref _rooms)}";
            await Task.Delay(o.MatchWaitMs, _cts.Token);  // nobody else comes: AI fills the second seat
            await Send(Channel.Framework, (ushort)FrameworkOpcode.SMatchReady, new MatchFoundMsg { RoomId = roomId, SelfPlayerId = pid }.Encode());
            Console.WriteLine($"[server] room {roomId} ready");

            var state = new RpsState();
            state.IsAi[1] = true;
            var total = Stopwatch.StartNew();
            var phase = Stopwatch.StartNew();
            for (int round = 1; round <= o.Rounds; round++)
            {
                state.Round = round;
                state.Phase = RpsPhase.Choose;
                state.Choices[0] = state.Choices[1] = Choice.None;
                state.Winner = 2;
                _choice = new TaskCompletionSource<Choice>(TaskCreationOptions.RunContinuationsAsynchronously);
                phase.Restart();
                await Snapshot(state, total, phase);
                await Task.WhenAny(_choice.Task, Task.Delay(o.ChooseMs, _cts.Token));
                _cts.Token.ThrowIfCancellationRequested();
                state.Choices[0] = _choice.Task.IsCompleted ? _choice.Task.Result : Choice.None;
                state.Choices[1] = (Choice)Random.Shared.Next(1, 4);
                state.Winner = Beats(state.Choices[0], state.Choices[1]) ? 0 : Beats(state.Choices[1], state.Choices[0]) ? 1 : 2;
                if (state.Winner < 2) state.Scores[state.Winner]++;
                state.Phase = RpsPhase.Reveal;
                phase.Restart();
                await Snapshot(state, total, phase);
                await Task.Delay(o.RevealMs, _cts.Token);
            }
            state.Phase = RpsPhase.Finished;
            state.Winner = state.Scores[0] > state.Scores[1] ? 0 : state.Scores[1] > state.Scores[0] ? 1 : 2;
            phase.Restart();
            await Snapshot(state, total, phase);
            int winnerPid = state.Winner == 0 ? pid : state.Winner == 2 ? 0 : AiPlayerId;
            string result = $"You {state.Scores[0]} : {state.Scores[1]} AI";
            await Send(Channel.Framework, (ushort)FrameworkOpcode.SRoomEnd, new RoomEndMsg { WinnerPlayerId = winnerPid, ResultBlob = Encoding.UTF8.GetBytes(result) }.Encode());
            Console.WriteLine($"[server] room {roomId} ended: {result}");
        }
        catch (Exception e) when (e is OperationCanceledException || e is WebSocketException) { }
    }

    Task Snapshot(RpsState state, Stopwatch total, Stopwatch phase)
    {
        state.TotalElapsed = (float)total.Elapsed.TotalSeconds;
        state.PhaseElapsed = (float)phase.Elapsed.TotalSeconds;
        return Send(Channel.Game, 1, EncodeSnapshot(state));
    }

    /// <summary>The layout RpsLogic.Decode reads.</summary>
    public static byte[] EncodeSnapshot(RpsState s)
    {
        var w = new PacketWriter(32);
        w.WriteVarUInt((uint)s.Round);
        w.WriteByte((byte)s.Phase);
        w.WriteByte((byte)s.Winner);
        for (int seat = 0; seat < 2; seat++)
        {
            w.WriteVarUInt((uint)s.Scores[seat]);
            w.WriteByte((byte)s.Choices[seat]);
            w.WriteByte(s.IsAi[seat] ? (byte)1 : (byte)0);
        }
        w.WriteFloat(s.TotalElapsed);
        w.WriteFloat(s.PhaseElapsed);
        return w.ToArray();
    }

    // Rock beats scissors, paper beats rock, scissors beat paper; any choice beats none.
    static bool Beats(Choice a, Choice b) =>
        a != Choice.None && (b == Choice.None
            || a == Choice.Rock && b == Choice.Scissors
            || a == Choice.Paper && b == Choice.Rock
            || a == Choice.Scissors && b == Choice.Paper);
}
