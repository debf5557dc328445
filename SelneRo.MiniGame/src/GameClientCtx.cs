/*
 * Connects a mini-game to its host through IGameClientCtx: Send and Exit forward to the delegates
 * passed to the constructor, and Assets and Logger are handed through unchanged. UnityLogger
 * implements ILogger by writing each message, after a fixed prefix and a space, to the matching
 * Unity console level.
 */
using System;
using XWorld.Framework;

namespace SelneRo.MiniGame
{
    public sealed class GameClientCtx : IGameClientCtx
    {
        private readonly Action<NetMessage> _send;
        private readonly Action _exit;

        public IAssetLoader Assets { get; }
        public ILogger Logger { get; }

        public GameClientCtx(IAssetLoader assets, ILogger logger,
            Action<NetMessage> send, Action exit)
        {
            Assets = assets;
            Logger = logger;
            _send = send;
            _exit = exit;
        }

        public void Send(NetMessage message) => _send(message);

        public void Exit() => _exit();
    }

    public sealed class UnityLogger : ILogger
    {
        private readonly string _prefix;

        public UnityLogger(string prefix = "[minigame]")
        {
            _prefix = prefix;
        }

        public void Info(string m) => UnityEngine.Debug.Log(_prefix + " " + m);
        public void Warn(string m) => UnityEngine.Debug.LogWarning(_prefix + " " + m);
        public void Error(string m) => UnityEngine.Debug.LogError(_prefix + " " + m);
    }
}
