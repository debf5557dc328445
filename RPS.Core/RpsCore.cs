using System;
using XWorld.Framework;

namespace RPS.Core
{
    /// <summary>A seat's choice, sent as one byte.</summary>
    public enum Choice : byte
    {
        None = 0,
        Rock = 1,
        Paper = 2,
        Scissors = 3,
    }

    public enum RpsPhase : byte
    {
        Choose = 0,
        Reveal = 1,
        Finished = 2,
    }

    /// <summary>One snapshot of a room. Seat 0 is the receiving player, seat 1 the opponent.</summary>
    public sealed class RpsState
    {
        public int Round;
        public RpsPhase Phase;
        /// <summary>Seat 0 or 1, 2 for a draw: of the round in Reveal, of the match when Finished.</summary>
        public int Winner;
        public int[] Scores = new int[2];
        public Choice[] Choices = new Choice[2];
        public bool[] IsAi = new bool[2];
        /// <summary>Seconds since the room started, and since the current phase started.</summary>
        public float TotalElapsed;
        public float PhaseElapsed;
    }

    public sealed class RpsLogic
    {
        /// <summary>
        /// Snapshot layout: round (varuint), phase (byte), winner (byte), for each of the two seats
        /// score (varuint), choice (byte) and isAi (byte), then TotalElapsed and PhaseElapsed as
        /// floats. FormatException on a bad payload.
        /// </summary>
        public RpsState Decode(byte[] payload)
        {
            var r = new PacketReader(payload);
            var state = new RpsState
            {
                Round = (int)r.ReadVarUInt(),
                Phase = (RpsPhase)r.ReadByte(),
                Winner = r.ReadByte(),
            };
            if (state.Phase > RpsPhase.Finished) throw new FormatException("bad phase " + state.Phase);
            if (state.Winner > 2) throw new FormatException("bad winner " + state.Winner);
            for (int seat = 0; seat < 2; seat++)
            {
                state.Scores[seat] = (int)r.ReadVarUInt();
                state.Choices[seat] = (Choice)r.ReadByte();
                if (state.Choices[seat] > Choice.Scissors) throw new FormatException("bad choice " + state.Choices[seat]);
                state.IsAi[seat] = r.ReadByte() != 0;
            }
            state.TotalElapsed = r.ReadFloat();
            state.PhaseElapsed = r.ReadFloat();
            if (r.Remaining != 0) throw new FormatException(r.Remaining + " bytes after the snapshot");
            return state;
        }
    }
}
