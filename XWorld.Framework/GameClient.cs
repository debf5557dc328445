using System;

namespace XWorld.Framework
{
    /// <summary>A mini game's client, driven by the host: entered once, fed network messages and
    /// frame updates, then exited.</summary>
    public interface IGameClient
    {
        void OnEnter(IGameClientCtx ctx);
        void OnNetMessage(NetMessage msg);
        void OnUpdate(float dt);
        void OnExit();
    }

    /// <summary>What the host hands a mini game client: its assets, a logger, the way out to the
    /// server on the Game channel, and leaving the game.</summary>
    public interface IGameClientCtx
    {
        IAssetLoader Assets { get; }
        ILogger Logger { get; }
        void Send(NetMessage message);
        void Exit();
    }

    public interface IAssetLoader
    {
        /// <summary>Loads the asset at path and calls back with it, or with null when not found.</summary>
        void Load(string path, Action<object> onLoaded);
    }

    public interface ILogger
    {
        void Info(string m);
        void Warn(string m);
        void Error(string m);
    }

    /// <summary>One game message: a game-defined opcode and its payload.</summary>
    public sealed class NetMessage
    {
        public NetMessage(ushort opcode, byte[] payload)
        {
            Opcode = opcode;
            Payload = payload ?? Array.Empty<byte>();
        }

        public ushort Opcode { get; }
        public byte[] Payload { get; }
    }
}
