/*
 * Two Unity components drive hand-run tests of the mini-game client over a WebSocket gateway, and
 * a third adapts resource loading to the framework's loader interface. The lobby launcher
 * connects, wraps the socket in a MiniGameNetChannel that Update pumps, asks for the game list and
 * sends random-match requests. When a match is assigned, it hands the same socket to a
 * MiniGameHost and rebuilds the lobby channel when the host reports exit. The second launcher
 * skips the lobby and enters a game named in its GUI directly. Both launchers replace the gateway
 * URL's pid value with a number hashed from a persisted client id, and default the CDN base to a
 * file URL under the project folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using XWorld.Framework.Protocol;
using UnityEngine;

namespace SelneRo.MiniGame
{
    /// <summary>
    /// Lobby state moves through three phases: before connecting (_lobbyActive and _matching
    /// false), in the lobby (_lobbyActive true), and in a game (_lobbyActive false while _matching
    /// stays true until the host exits).
    /// </summary>
    public sealed class PcLobbySmokeLauncher : MonoBehaviour
    {
        public bool AutoStart;
        public string GatewayUrl = "ws://127.0.0.1:5005/ws?pid=1";
        public string CdnBase = "";

        private XWebSocket _socket;
        private MiniGameNetChannel _lobbyNet;
        private MiniGameHost _gameHost;
        /// <summary>
        /// Replaced wholesale by each game list response; a non-empty list is what enables the
        /// Random Match button.
        /// </summary>
        private readonly List<GameInfoMsg> _games = new List<GameInfoMsg>();
        private string _status = "idle";
        private bool _lobbyActive;
        private bool _matching;
        private float _matchElapsed;

        private void Start()
        {
            if (AutoStart) ConnectLobby();
        }

        private void OnDestroy()
        {
            _socket?.close();
            _socket = null;
        }

        private void Update()
        {
            // Lobby frames are only dispatched while the lobby channel is active;
            // EnterAssignedGame turns this off and OnGameExited turns it back on.
            if (_lobbyActive)
                _lobbyNet?.Pump();
            // Seconds since the match request, shown in the matching label; reset to zero by
            // RandomMatch.
            if (_matching)
                _matchElapsed += Time.deltaTime;
        }

        private void OnGUI()
        {
            // This combination only occurs after a match is assigned, because EnterAssignedGame
            // clears _lobbyActive but leaves _matching set, so the lobby panel is hidden for the
            // whole game.
            if (!_lobbyActive && _matching)
                return;

            GUILayout.BeginArea(new Rect(16, 16, 640, 260), GUI.skin.box);
            GUILayout.Label("PC C# Lobby");
            GUILayout.Label("Status: " + _status);
            GUILayout.Label("Gateway URL");
            GatewayUrl = GUILayout.TextField(GatewayUrl);
            GUILayout.Label("CDN Base");
            // Because the field's result is written back, an empty CdnBase is replaced by the
            // default path after the first GUI pass, and the user edits that value from then on.
            CdnBase = GUILayout.TextField(string.IsNullOrEmpty(CdnBase) ? DefaultCdnBase() : CdnBase);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(_socket == null ? "Enter Lobby" : "Refresh Games", GUILayout.Width(140)))
            {
                if (_socket == null) ConnectLobby();
                else RequestGameList();
            }
            // Matching needs a socket, no request already pending and at least one discovered
            // game; GUI.enabled is reset right after so later controls stay clickable.
            GUI.enabled = _socket != null && !_matching && _games.Count > 0;
            if (GUILayout.Button("Random Match", GUILayout.Width(140))) RandomMatch();
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            if (_matching) GUILayout.Label("Matching: " + _matchElapsed.ToString("0.0") + "s / AI fill after server timeout");
            GUILayout.Label("Discovered games:");
            if (_games.Count == 0) GUILayout.Label("(none)");
            for (var i = 0; i < _games.Count; i++)
            {
                var g = _games[i];
                GUILayout.Label("- " + g.GameId + " v" + g.Version + " players " + g.MinPlayers + "-" + g.MaxPlayers);
            }
            GUILayout.EndArea();
        }

        /// <summary>
        /// Closes any previous socket before opening a new one, so repeated clicks keep only one
        /// live connection.
        /// </summary>
        public void ConnectLobby()
        {
            var gateway = ResolvedGatewayUrl();
            _status = "connecting " + gateway;
            _socket?.close();
            // The local copy lets the callback tell whether it belongs to the current socket, so a
            // late failure from an older connection cannot null out a newer one.
            var socket = _socket = new XWebSocket();
            // The callback may report an error with a null socket. On failure, the socket field is
            // cleared so Enter Lobby can connect again; the old channel and the lobby flags are
            // left as they were.
            _socket.Connect(gateway, (sock, err) =>
            {
                if (!string.IsNullOrEmpty(err) || sock == null)
                {
                    if (_socket == socket) _socket = null;
                    _status = "connect failed: " + err;
                    Debug.LogError("[PcLobby] " + _status);
                    return;
                }
                _status = "lobby connected";
                // The channel wraps the socket handed to the callback; the game list is requested
                // at once so the panel fills without a click.
                _lobbyNet = new MiniGameNetChannel(sock);
                _lobbyNet.OnFrameworkFrame = OnLobbyFrameworkFrame;
                _lobbyActive = true;
                _matching = false;
                RequestGameList();
            });
        }

        private void RequestGameList()
        {
            _status = "requesting game list";
            _lobbyNet?.SendFramework(FrameworkOpcode.C2S_GetGameList, Array.Empty<byte>());
        }

        private void RandomMatch()
        {
            _status = "matching random game";
            _matching = true;
            _matchElapsed = 0;
            _lobbyNet?.SendFramework(FrameworkOpcode.C2S_RandomMatchReq, Array.Empty<byte>());
        }

        /// <summary>
        /// Opcodes other than the three handled here are ignored.
        /// </summary>
        private void OnLobbyFrameworkFrame(Frame frame)
        {
            switch ((FrameworkOpcode)frame.Opcode)
            {
                case FrameworkOpcode.S2C_GameListResponse:
                    var resp = GameListResponseMsg.Decode(frame.Payload);
                    _games.Clear();
                    _games.AddRange(resp.Games);
                    _status = "games discovered: " + _games.Count;
                    break;
                case FrameworkOpcode.S2C_MatchAssigned:
                    var assigned = MatchAssignedMsg.Decode(frame.Payload);
                    _status = "assigned " + assigned.GameId + " v" + assigned.Version + ", loading hot DLL";
                    EnterAssignedGame(assigned.GameId, assigned.Version);
                    break;
                case FrameworkOpcode.S2C_FrameworkError:
                    var err = ErrorMsg.Decode(frame.Payload);
                    _status = "server error " + err.Code + ": " + err.Message;
                    // Clearing the flag re-enables Random Match and stops the elapsed-time
                    // counter.
                    _matching = false;
                    break;
            }
        }

        /// <summary>
        /// Drops the lobby channel and reuses an existing MiniGameHost on this GameObject, adding
        /// one only if none exists, so repeated matches don't stack components.
        /// </summary>
        private void EnterAssignedGame(string gameId, int version)
        {
            _lobbyActive = false;
            _lobbyNet = null;
            _gameHost = gameObject.GetComponent<MiniGameHost>();
            if (_gameHost == null) _gameHost = gameObject.AddComponent<MiniGameHost>();
            // On exit, a fresh channel is built over the same still-open socket and the list is
            // fetched again, returning the launcher to the in-lobby phase.
            _gameHost.OnGameExited = () =>
            {
                _status = "returned to lobby";
                _matching = false;
                _lobbyNet = new MiniGameNetChannel(_socket);
                _lobbyNet.OnFrameworkFrame = OnLobbyFrameworkFrame;
                _lobbyActive = true;
                RequestGameList();
            };
            _gameHost.EnterGame(ResolvedCdnBase(), gameId, version, _socket, false);
        }

        private string ResolvedCdnBase()
        {
            return string.IsNullOrEmpty(CdnBase) ? DefaultCdnBase() : CdnBase;
        }

        private string ResolvedGatewayUrl()
        {
            return WithLocalPid(GatewayUrl);
        }

        private static string WithLocalPid(string gatewayUrl)
        {
            if (string.IsNullOrWhiteSpace(gatewayUrl))
                return gatewayUrl;
            var pid = GetLocalPlayerId();
            var q = gatewayUrl.IndexOf('?');
            if (q < 0)
                return gatewayUrl + "?pid=" + pid;
            var baseUrl = gatewayUrl.Substring(0, q);
            var query = gatewayUrl.Substring(q + 1);
            var parts = query.Split('&');
            var replaced = false;
            for (var i = 0; i < parts.Length; i++)
            {
                if (parts[i].StartsWith("pid=", StringComparison.OrdinalIgnoreCase))
                {
                    parts[i] = "pid=" + pid;
                    replaced = true;
                    break;
                }
            }
            return baseUrl + "?" + (replaced ? string.Join("&", parts) : query + "&pid=" + pid);
        }

        /// <summary>
        /// The stored id is created once and saved, so the same client keeps the same pid across
        /// runs. A GUID is used when the device identifier is empty or reported as "unsupported".
        /// </summary>
        private static int GetLocalPlayerId()
        {
            var stored = XData.GetString("LocalClientId", string.Empty);
            if (string.IsNullOrEmpty(stored))
            {
                stored = SystemInfo.deviceUniqueIdentifier;
                if (string.IsNullOrEmpty(stored) || stored == "unsupported")
                    stored = Guid.NewGuid().ToString("N");
                XData.SetString("LocalClientId", stored);
                XData.Save();
            }

            // A 32-bit FNV-1a style hash: each character is XORed in and then multiplied by the
            // prime, with wraparound allowed by unchecked.
            unchecked
            {
                const uint offsetBasis = 2166136261;
                const uint prime = 16777619;
                var hash = offsetBasis;
                for (var i = 0; i < stored.Length; i++)
                {
                    hash ^= stored[i];
                    hash *= prime;
                }
                // hash % 2000000000 lies in 0..1999999999, so the pid is in 1..2000000000: never
                // zero and always within int range.
                return (int)(hash % 2000000000u) + 1;
            }
        }

        private static string DefaultCdnBase()
        {
            var project = new DirectoryInfo(Application.dataPath).Parent?.Parent;
            var root = project != null ? project.FullName : Directory.GetCurrentDirectory();
            return "file:///" + root.Replace('\\', '/') + "/CDN/minigame/";
        }
    }

    /// <summary>
    /// Skips game discovery and matching: it connects and enters the game and version typed into
    /// its fields.
    /// </summary>
    public sealed class PcMiniGameSmokeLauncher : MonoBehaviour
    {
        public bool AutoStart;
        public string GatewayUrl = "ws://127.0.0.1:5005/ws?pid=1";
        public string CdnBase = "";
        public string GameId = "rps";
        public int Version = 1;

        private XWebSocket _socket;
        private MiniGameHost _host;
        private string _status = "idle";

        private void Start()
        {
            if (AutoStart) StartSmoke();
        }

        private void OnDestroy()
        {
            _socket?.close();
            _socket = null;
        }

        private void OnGUI()
        {
            GUILayout.BeginArea(new Rect(16, 16, 620, 230), GUI.skin.box);
            GUILayout.Label("PC MiniGame Smoke");
            GUILayout.Label("Status: " + _status);
            GUILayout.Label("Gateway URL");
            GatewayUrl = GUILayout.TextField(GatewayUrl);
            GUILayout.Label("CDN Base");
            CdnBase = GUILayout.TextField(string.IsNullOrEmpty(CdnBase) ? DefaultCdnBase() : CdnBase);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Game", GUILayout.Width(48));
            GameId = GUILayout.TextField(GameId, GUILayout.Width(120));
            GUILayout.Label("Version", GUILayout.Width(56));
            // int.TryParse writes 0 into Version when the text is not a number, so clearing the
            // field shows 0 until a number is typed.
            int.TryParse(GUILayout.TextField(Version.ToString(), GUILayout.Width(60)), out Version);
            GUILayout.EndHorizontal();
            if (GUILayout.Button("Start Smoke")) StartSmoke();
            GUILayout.Label("Expected: download rps DLLs -> connect -> MatchFound(+AI) -> snapshots -> RoomEnd.");
            GUILayout.EndArea();
        }

        /// <summary>
        /// Unlike the lobby launcher, the host is entered straight from the connect callback with
        /// the socket that callback supplies, using the four-argument EnterGame call.
        /// </summary>
        public void StartSmoke()
        {
            var gateway = WithLocalPid(GatewayUrl);
            _status = "connecting " + gateway;
            _socket?.close();
            _socket = new XWebSocket();
            _socket.Connect(gateway, (sock, err) =>
            {
                if (!string.IsNullOrEmpty(err) || sock == null)
                {
                    _status = "connect failed: " + err;
                    Debug.LogError("[PcMiniGameSmoke] " + _status);
                    return;
                }
                _status = "connected, entering " + GameId + " v" + Version;
                Debug.Log("[PcMiniGameSmoke] " + _status);
                _host = gameObject.GetComponent<MiniGameHost>();
                if (_host == null) _host = gameObject.AddComponent<MiniGameHost>();
                _host.EnterGame(ResolvedCdnBase(), GameId, Version, sock);
            });
        }

        /// <summary>
        /// Same pid rewrite as the lobby launcher: replaces the first "pid=" part, or appends one.
        /// </summary>
        private static string WithLocalPid(string gatewayUrl)
        {
            if (string.IsNullOrWhiteSpace(gatewayUrl))
                return gatewayUrl;
            var pid = GetLocalPlayerId();
            var q = gatewayUrl.IndexOf('?');
            if (q < 0)
                return gatewayUrl + "?pid=" + pid;
            var baseUrl = gatewayUrl.Substring(0, q);
            var query = gatewayUrl.Substring(q + 1);
            var parts = query.Split('&');
            var replaced = false;
            for (var i = 0; i < parts.Length; i++)
            {
                if (parts[i].StartsWith("pid=", StringComparison.OrdinalIgnoreCase))
                {
                    parts[i] = "pid=" + pid;
                    replaced = true;
                    break;
                }
            }
            return baseUrl + "?" + (replaced ? string.Join("&", parts) : query + "&pid=" + pid);
        }

        /// <summary>
        /// Same persisted-id hash as the lobby launcher, so both launchers send the same pid from
        /// one client.
        /// </summary>
        private static int GetLocalPlayerId()
        {
            var stored = XData.GetString("LocalClientId", string.Empty);
            if (string.IsNullOrEmpty(stored))
            {
                stored = SystemInfo.deviceUniqueIdentifier;
                if (string.IsNullOrEmpty(stored) || stored == "unsupported")
                    stored = Guid.NewGuid().ToString("N");
                XData.SetString("LocalClientId", stored);
                XData.Save();
            }

            unchecked
            {
                const uint offsetBasis = 2166136261;
                const uint prime = 16777619;
                var hash = offsetBasis;
                for (var i = 0; i < stored.Length; i++)
                {
                    hash ^= stored[i];
                    hash *= prime;
                }
                return (int)(hash % 2000000000u) + 1;
            }
        }

        private string ResolvedCdnBase()
        {
            return string.IsNullOrEmpty(CdnBase) ? DefaultCdnBase() : CdnBase;
        }

        private static string DefaultCdnBase()
        {
            var project = new DirectoryInfo(Application.dataPath).Parent?.Parent;
            var root = project != null ? project.FullName : Directory.GetCurrentDirectory();
            return "file:///" + root.Replace('\\', '/') + "/CDN/minigame/";
        }
    }

    /// <summary>
    /// Adapts XResLoader to the framework's IAssetLoader.
    /// </summary>
    public sealed class UnityAssetLoader : XWorld.Framework.IAssetLoader
    {
        public void Load(string path, Action<object> onLoaded)
        {
            XResLoader.LoadRes(path, typeof(UnityEngine.Object), objs =>
            {
                // Only the first loaded object is passed on; a null or empty result reaches the
                // caller as null.
                onLoaded?.Invoke(objs != null && objs.Length > 0 ? objs[0] : null);
            });
        }
    }
}
