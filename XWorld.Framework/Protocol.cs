/*
 * Wraps every message in a Frame that carries a channel (framework or game), a 16-bit opcode and
 * an opaque payload. FrameCodec turns a Frame into bytes and back. Framework payloads are
 * Message<T> subclasses, and each one's Write and Read must list its fields in the same order,
 * because PacketReader has no field markers. Message<T>.Encode and Decode wrap those two methods
 * with a fresh writer or reader.
 */
using System;
using System.Collections.Generic;

namespace XWorld.Framework.Protocol
{
    public enum Channel : byte
    {
        Framework = 0,
        Game = 1,
    }

    public enum FrameworkOpcode : ushort
    {
        SMatchRequest = 1,
        SMatchReady = 2,
        SRoomEnd = 3,
        C2S_GetGameList = 10,
        S2C_GameListResponse = 11,
        C2S_RandomMatchReq = 12,
        S2C_MatchAssigned = 13,
        S2C_FrameworkError = 14,
    }

    public sealed class Frame
    {
        public Frame(Channel channel, ushort opcode, byte[] payload)
        {
            Channel = channel;
            Opcode = opcode;
            // A null payload becomes empty, so Encode can always read Payload.Length.
            Payload = payload ?? Array.Empty<byte>();
        }

        public Channel Channel { get; }
        public ushort Opcode { get; }
        public byte[] Payload { get; }
    }

    /// <summary>Frame layout: channel byte, opcode (2 bytes, little-endian), payload length as a
    /// varuint, then the payload.</summary>
    public static class FrameCodec
    {
        public static byte[] Encode(Frame frame)
        {
            // The extra 8 bytes cover 1 channel byte, 2 opcode bytes and up to 5 bytes of varuint
            // length. Example: channel Game, opcode 0x0102 and a 3-byte payload encode to 01 02 01
            // 03 and then the 3 bytes, 7 bytes in all.
            var w = new PacketWriter(frame.Payload.Length + 8);
            w.WriteByte((byte)frame.Channel);
            w.WriteUShort(frame.Opcode);
            w.WriteBytes(frame.Payload);
            return w.ToArray();
        }

        public static Frame Decode(byte[] data)
        {
            var r = new PacketReader(data);
            var channel = (Channel)r.ReadByte();
            // Casting a byte to the enum does not validate it, so values other than 0 and 1 must
            // be rejected here.
            if (channel != Channel.Framework && channel != Channel.Game)
                throw new FormatException("unknown channel " + (byte)channel);
            ushort opcode = r.ReadUShort();
            byte[] payload = r.ReadBytes();
            // Bytes after the payload make the whole frame invalid, unlike Message<T>.Decode,
            // which does not check Remaining.
            if (r.Remaining != 0) throw new FormatException(r.Remaining + " bytes after the payload");
            return new Frame(channel, opcode, payload);
        }
    }

    /// <summary>A framework message: Encode writes its fields, Decode reads them back.</summary>
    public abstract class Message<T> where T : Message<T>, new()
    {
        internal abstract void Write(PacketWriter w);
        internal abstract void Read(PacketReader r);

        public byte[] Encode()
        {
            var w = new PacketWriter(64);
            Write(w);
            return w.ToArray();
        }

        public static T Decode(byte[] payload)
        {
            var msg = new T();
            // A short payload throws FormatException from the reader. Bytes left over after Read
            // are ignored.
            msg.Read(new PacketReader(payload));
            return msg;
        }
    }

    public sealed class MatchRequestMsg : Message<MatchRequestMsg>
    {
        public string GameId;
        public int Version;

        /// <summary>
        /// The string goes first with its length prefix, then Version as 4 little-endian bytes, so
        /// negative values round-trip.
        /// </summary>
        internal override void Write(PacketWriter w) { w.WriteString(GameId); w.WriteInt(Version); }
        internal override void Read(PacketReader r) { GameId = r.ReadString(); Version = r.ReadInt(); }
    }

    public sealed class MatchFoundMsg : Message<MatchFoundMsg>
    {
        public string RoomId;
        public int SelfPlayerId;

        internal override void Write(PacketWriter w) { w.WriteString(RoomId); w.WriteInt(SelfPlayerId); }
        internal override void Read(PacketReader r) { RoomId = r.ReadString(); SelfPlayerId = r.ReadInt(); }
    }

    public sealed class RoomEndMsg : Message<RoomEndMsg>
    {
        /// <summary>The winner's player id, 0 for a draw.</summary>
        public int WinnerPlayerId;
        /// <summary>Game-defined result, shown as UTF-8 text by the host.</summary>
        public byte[] ResultBlob;

        /// <summary>
        /// A null ResultBlob is written with length 0 and decodes as an empty array.
        /// </summary>
        internal override void Write(PacketWriter w) { w.WriteInt(WinnerPlayerId); w.WriteBytes(ResultBlob); }
        internal override void Read(PacketReader r) { WinnerPlayerId = r.ReadInt(); ResultBlob = r.ReadBytes(); }
    }

    public sealed class GameInfoMsg : Message<GameInfoMsg>
    {
        public string GameId;
        public int Version;
        public int MinPlayers;
        public int MaxPlayers;

        internal override void Write(PacketWriter w)
        {
            w.WriteString(GameId);
            w.WriteInt(Version);
            w.WriteInt(MinPlayers);
            w.WriteInt(MaxPlayers);
        }

        internal override void Read(PacketReader r)
        {
            GameId = r.ReadString();
            Version = r.ReadInt();
            MinPlayers = r.ReadInt();
            MaxPlayers = r.ReadInt();
        }
    }

    public sealed class GameListResponseMsg : Message<GameListResponseMsg>
    {
        public List<GameInfoMsg> Games = new List<GameInfoMsg>();

        internal override void Write(PacketWriter w)
        {
            w.WriteVarUInt((uint)Games.Count);
            // Each game is written inline with no length of its own, so Read can only split them
            // by reading the fields in the same order.
            foreach (GameInfoMsg g in Games) g.Write(w);
        }

        internal override void Read(PacketReader r)
        {
            uint count = r.ReadVarUInt();
            // Every GameInfoMsg takes at least 13 bytes (one length byte for an empty GameId plus
            // three 4-byte ints). A count larger than the remaining bytes therefore cannot fit,
            // and rejecting it early avoids a long loop on a forged count. A smaller but still
            // impossible count is caught by the reads themselves.
            if (count > r.Remaining) throw new FormatException("game count " + count + " past the end");
            // Read appends to Games, and Decode always starts from a new, empty list.
            for (uint i = 0; i < count; i++)
            {
                var g = new GameInfoMsg();
                g.Read(r);
                Games.Add(g);
            }
        }
    }

    public sealed class MatchAssignedMsg : Message<MatchAssignedMsg>
    {
        public string GameId;
        public int Version;

        internal override void Write(PacketWriter w) { w.WriteString(GameId); w.WriteInt(Version); }
        internal override void Read(PacketReader r) { GameId = r.ReadString(); Version = r.ReadInt(); }
    }

    public sealed class ErrorMsg : Message<ErrorMsg>
    {
        public int Code;
        public string Message;

        /// <summary>
        /// Code is written before Message, the reverse of the string-first order used by the other
        /// messages; Read must keep that order.
        /// </summary>
        internal override void Write(PacketWriter w) { w.WriteInt(Code); w.WriteString(Message); }
        internal override void Read(PacketReader r) { Code = r.ReadInt(); Message = r.ReadString(); }
    }
}
