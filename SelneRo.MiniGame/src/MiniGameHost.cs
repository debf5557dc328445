/*
 * Runs one downloaded mini-game inside the Unity scene. CoEnter downloads the package, loads its
 * assembly, builds the client, network channel, asset loader and context, optionally sends a match
 * request, then calls the client's OnEnter. Update pumps the channel and ticks the client only
 * while _running is true. Framework frames record the room and, on room end, stop the game and
 * show a result dialog whose OK button calls ExitGame. ExitGame tears everything down and raises
 * OnGameExited. Every call into game code goes through SafeCall.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using XWorld.Framework;
using XWorld.Framework.Protocol;
using Object = UnityEngine.Object;
using Debug = UnityEngine.Debug;

namespace SelneRo.MiniGame
{
    public sealed class MiniGameHost : MonoBehaviour
    {
        /// <summary>
        /// The dialog is loaded from this prefab through XResLoader; if the load fails or the
        /// prefab lacks the expected children, ShowResultDialogFallback builds an equivalent dialog
        /// in code.
        /// </summary>
        const string ResultDialogPrefabPath = "Assets/Game/Art/UI/Prefab/UI_MiniGameResult.prefab";

        IGameClient _client;
        MiniGameNetChannel _net;
        GameClientCtx _ctx;
        MiniGameAssetLoader _assets;
        /// <summary>
        /// Gates Update: it becomes true only after OnEnter has run, and it goes false again when a
        /// room ends or the game exits.
        /// </summary>
        bool _running = false;
        /// <summary>
        /// Set by the first SRoomEnd and cleared only by ExitGame. Repeated room-end frames
        /// therefore open a single dialog, and a prefab that finishes loading after exit is
        /// discarded.
        /// </summary>
        bool _waitingForResultConfirm = false;
        string _gameId;
        int _version;
        string _roomId;
        /// <summary>
        /// Zero means "unknown", and ResultTitle then shows the neutral title instead of win or
        /// lose.
        /// </summary>
        int _selfPlayerId;
        GameObject _resultDialog;

        /// <summary>
        /// Invoked at the end of every ExitGame call that gets past its early-return guard.
        /// </summary>
        public System.Action OnGameExited;

        public void EnterGame(string cdnBase, string gameId, int version, XWebSocket sock)
        {
            // This overload always sends the framework match request.
            EnterGame(cdnBase, gameId, version, sock, true);
        }

        /// <summary>
        /// Only the id and version are stored now, for logs and ResultMessage. The rest of the
        /// setup happens over later frames in CoEnter.
        /// </summary>
        public void EnterGame(string cdnBase, string gameId, int version, XWebSocket sock, bool sendMatchRequest)
        {
            _gameId = gameId;
            _version = version;
            XWCoroutine.StartCo(CoEnter(cdnBase, gameId, version, sock, sendMatchRequest));
        }

        /// <summary>
        /// Lets a caller supply the room when matching was done elsewhere. A later SMatchReady
        /// frame overwrites both values.
        /// </summary>
        public void SetMatchInfo(string roomId, int selfPlayerId)
        {
            _roomId = roomId;
            _selfPlayerId = selfPlayerId;
        }

        IEnumerator CoEnter(string cdnBase, string gameId, int version, XWebSocket sock, bool sendMatchRequest)
        {
            var dl = new MiniGameDownloader(cdnBase, gameId, version);
            bool ok = false;
            yield return dl.Run(r => ok = r);
            // Failures log and stop without setting _running or raising OnGameExited, so the host
            // stays idle.
            if (!ok) { Debug.LogError("[MiniGameHost] 下载失败: " + dl.Error); yield break; }

            var asmLoader = new MiniGameAssemblyLoader();
            if (!asmLoader.Load(dl.LocalDir, dl.Manifest)) { Debug.LogError("[MiniGameHost] 加载程序集失败: " + asmLoader.Error); yield break; }

            _net = new MiniGameNetChannel(sock);
            // The channel is wired before the client exists, which is why the handler checks
            // _client. No frames reach it before _running is true, because Pump is only called
            // from Update.
            _net.OnGameMessage = msg => { if (_client != null) SafeCall(() => _client.OnNetMessage(msg), "OnNetMessage"); };
            _net.OnFrameworkFrame = OnFrameworkFrame;

            _client = asmLoader.CreateClient();
            _assets = new MiniGameAssetLoader(dl.LocalDir, dl.Manifest);
            // The send delegate checks _net, so anything the game sends after ExitGame is dropped.
            // The exit delegate lets the game close itself through the same teardown path.
            _ctx = new GameClientCtx(
                _assets,
                new UnityLogger("[" + gameId + "]"),
                msg => { if (_net != null) _net.SendGame(msg); },
                () => ExitGame());

            // The request goes out before OnEnter, so the game may already be matched when its
            // code starts.
            if (sendMatchRequest)
            {
                var req = new MatchRequestMsg { GameId = gameId, Version = version };
                _net.SendFramework(FrameworkOpcode.SMatchRequest, req.Encode());
            }

            SafeCall(() => _client.OnEnter(_ctx), "OnEnter");
            // Setting this after OnEnter guarantees that the first OnUpdate and the first
            // delivered message follow OnEnter.
            _running = true;
            Debug.Log("[MiniGameHost] 小游戏已进入: " + gameId);
        }

        void OnFrameworkFrame(Frame f)
        {
            // Opcodes other than these two are ignored.
            switch ((FrameworkOpcode)f.Opcode)
            {
                case FrameworkOpcode.SMatchReady:
                    var rm = MatchFoundMsg.Decode(f.Payload);
                    _roomId = rm.RoomId;
                    _selfPlayerId = rm.SelfPlayerId;
                    Debug.Log("[MiniGameHost] 房间就绪: " + _roomId);
                    break;
                case FrameworkOpcode.SRoomEnd:
                    Debug.Log("[MiniGameHost] 房间结束，弹结算框");
                    ShowResultDialog(RoomEndMsg.Decode(f.Payload));
                    break;
            }
        }

        void Update()
        {
            if (!_running) return;
            // Pumping first means the client handles this frame's incoming messages before its
            // OnUpdate tick.
            if (_net != null) _net.Pump();
            if (_client != null) SafeCall(() => _client.OnUpdate(Time.deltaTime), "OnUpdate");
        }

        public void ExitGame()
        {
            // Makes repeated calls no-ops: after one exit, _running is false and _client is null.
            if (!_running && _client == null) return;
            DestroyResultDialog();
            _waitingForResultConfirm = false;
            _running = false;
            if (_client != null) { SafeCall(() => _client.OnExit(), "OnExit"); _client = null; }
            // Only references are dropped here. The socket passed to EnterGame is left untouched.
            _net = null; _ctx = null;
            if (_assets != null) { _assets.UnloadAll(); _assets = null; }
            Debug.Log("[MiniGameHost] 已退出小游戏: " + _gameId);
            OnGameExited?.Invoke();
        }

        void ShowResultDialog(RoomEndMsg roomEnd)
        {
            // Keeps a duplicate SRoomEnd from replacing a dialog that is already pending.
            if (_waitingForResultConfirm) return;

            _waitingForResultConfirm = true;
            // Stops pumping and ticking while the dialog waits. The client itself lives on until
            // ExitGame calls OnExit.
            _running = false;
            DestroyResultDialog();
            EnsureEventSystem();

            // The blob is decoded once because both the title (draw versus generic end) and the
            // message depend on whether it yielded text.
            string resultText = DecodeResultBlob(roomEnd.ResultBlob);
            string title = ResultTitle(roomEnd, resultText);
            string message = ResultMessage(resultText);

            XWCoroutine.StartCo(CoShowResultDialog(title, message));
        }

        IEnumerator CoShowResultDialog(string title, string message)
        {
            GameObject prefab = null;
            yield return XResLoader.coLoadRes(ResultDialogPrefabPath, typeof(GameObject), go =>
            {
                prefab = go as GameObject;
            });

            // ExitGame may have run while the prefab was loading; it clears this flag, so no
            // dialog appears after exit.
            if (!_waitingForResultConfirm) yield break;

            // A null prefab and a prefab missing its named children both fall back to the
            // code-built dialog.
            if (prefab == null || !TryShowResultDialogFromPrefab(prefab, title, message))
            {
                Debug.LogWarning("[MiniGameHost] 结算预设不可用，回退代码构建: " + ResultDialogPrefabPath);
                ShowResultDialogFallback(title, message);
            }
        }

        bool TryShowResultDialogFromPrefab(GameObject prefab, string title, string message)
        {
            var go = Object.Instantiate(prefab);
            go.name = "MiniGameResultDialog";

            var titleText = FindChildComponent<TextMeshProUGUI>(go.transform, "Txt_Title");
            var messageText = FindChildComponent<TextMeshProUGUI>(go.transform, "Txt_Message");
            var okButton = FindChildComponent<Button>(go.transform, "Btn_Ok");

            // The incomplete instance is destroyed so the fallback does not leave a second,
            // unusable dialog on screen.
            if (titleText == null || messageText == null || okButton == null)
            {
                Object.Destroy(go);
                return false;
            }

            titleText.text = title;
            messageText.text = message;
            // The OK button ends the game, and ExitGame in turn destroys this dialog.
            okButton.onClick.AddListener(ExitGame);
            _resultDialog = go;
            return true;
        }

        /// <summary>
        /// Searches the whole hierarchy, including inactive objects and the root itself. The first
        /// object whose name matches wins, so if it lacks a T the result is null even when another
        /// object with the same name has one.
        /// </summary>
        static T FindChildComponent<T>(Transform root, string name) where T : Component
        {
            var children = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < children.Length; i++)
            {
                if (children[i].name == name)
                    return children[i].GetComponent<T>();
            }
            return null;
        }

        void ShowResultDialogFallback(string title, string message)
        {
            _resultDialog = new GameObject("MiniGameResultDialog");
            var canvas = _resultDialog.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high order draws this overlay above screen-space canvases that use a lower sorting
            // order.
            canvas.sortingOrder = 30000;

            var scaler = _resultDialog.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;

            _resultDialog.AddComponent<GraphicRaycaster>();

            var mask = CreateUiObject("Mask", _resultDialog.transform);
            var maskImage = mask.AddComponent<Image>();
            maskImage.color = new Color(0f, 0f, 0f, 0.58f);
            Stretch(mask.GetComponent<RectTransform>());

            var panel = CreateUiObject("Panel", mask.transform);
            var panelImage = panel.AddComponent<Image>();
            panelImage.color = new Color(0.08f, 0.09f, 0.11f, 0.96f);
            var panelRect = panel.GetComponent<RectTransform>();
            panelRect.anchorMin = new Vector2(0.5f, 0.5f);
            panelRect.anchorMax = new Vector2(0.5f, 0.5f);
            panelRect.pivot = new Vector2(0.5f, 0.5f);
            // Fixed 520×300 panel centred on the mask. The children below are positioned by insets
            // from its edges.
            panelRect.sizeDelta = new Vector2(520f, 300f);
            panelRect.anchoredPosition = Vector2.zero;

            var titleText = CreateText("Title", panel.transform, title, 34, FontStyle.Bold, TextAnchor.MiddleCenter);
            var titleRect = titleText.GetComponent<RectTransform>();
            titleRect.anchorMin = new Vector2(0f, 1f);
            titleRect.anchorMax = new Vector2(1f, 1f);
            titleRect.pivot = new Vector2(0.5f, 1f);
            // Title band from 28 to 92 units below the panel top, with 32 units of side inset.
            titleRect.offsetMin = new Vector2(32f, -92f);
            titleRect.offsetMax = new Vector2(-32f, -28f);

            var messageText = CreateText("Message", panel.transform, message, 22, FontStyle.Normal, TextAnchor.MiddleCenter);
            var messageRect = messageText.GetComponent<RectTransform>();
            messageRect.anchorMin = new Vector2(0f, 0f);
            messageRect.anchorMax = new Vector2(1f, 1f);
            // The message fills the area between 106 units below the top and 98 above the bottom.
            // The button's top edge sits at 34+56=90, so the two never overlap.
            messageRect.offsetMin = new Vector2(42f, 98f);
            messageRect.offsetMax = new Vector2(-42f, -106f);

            var ok = CreateButton(panel.transform, "确定");
            var okRect = ok.GetComponent<RectTransform>();
            okRect.anchorMin = new Vector2(0.5f, 0f);
            okRect.anchorMax = new Vector2(0.5f, 0f);
            okRect.pivot = new Vector2(0.5f, 0f);
            okRect.sizeDelta = new Vector2(180f, 56f);
            // 180×56 button, bottom-centred, 34 units above the panel's bottom edge.
            okRect.anchoredPosition = new Vector2(0f, 34f);
            ok.onClick.AddListener(ExitGame);
        }

        string ResultTitle(RoomEndMsg roomEnd, string resultText)
        {
            // A winner id of 0 is read as no winner: it is a draw if the blob produced text,
            // otherwise the neutral end title. For example, winner 7 with self 7 gives the victory
            // title, and winner 7 with self 9 gives the defeat title.
            if (roomEnd.WinnerPlayerId == 0)
                return string.IsNullOrEmpty(resultText) ? "游戏结束" : "平局";
            if (_selfPlayerId == 0)
                return "游戏结束";
            return roomEnd.WinnerPlayerId == _selfPlayerId ? "胜利" : "失败";
        }

        string ResultMessage(string resultText)
        {
            if (!string.IsNullOrEmpty(resultText))
                return resultText;
            // Without result text, the room id is shown, or failing that gameId@version, e.g.
            // "game@3".
            return string.IsNullOrEmpty(_roomId) ? string.Format("{0}@{1}", _gameId, _version) : "房间 " + _roomId;
        }

        /// <summary>
        /// Returns an empty string whenever the blob is unusable; callers then fall back to the
        /// generic title and message.
        /// </summary>
        static string DecodeResultBlob(byte[] resultBlob)
        {
            if (resultBlob == null || resultBlob.Length == 0)
                return string.Empty;
            // Blobs over 4096 bytes are rejected before decoding, which bounds the text placed in
            // the dialog.
            if (resultBlob.Length > 4096)
                return string.Empty;
            try
            {
                string text = System.Text.Encoding.UTF8.GetString(resultBlob);
                for (int i = 0; i < text.Length; i++)
                {
                    // Any control character other than newline, carriage return or tab rejects the
                    // whole text, not just that character.
                    if (char.IsControl(text[i]) && text[i] != '\n' && text[i] != '\r' && text[i] != '\t')
                        return string.Empty;
                }
                return text;
            }
            catch
            {
                return string.Empty;
            }
        }

        void DestroyResultDialog()
        {
            if (_resultDialog != null)
            {
                // The reference is cleared so that later calls, and the null checks in ExitGame
                // and ShowResultDialog, see no dialog.
                Destroy(_resultDialog);
                _resultDialog = null;
            }
        }

        static void EnsureEventSystem()
        {
            // The dialog's button needs an EventSystem to receive clicks; one is created only when
            // none is current.
            if (EventSystem.current != null) return;
            var go = new GameObject("EventSystem");
            go.AddComponent<EventSystem>();
            go.AddComponent<StandaloneInputModule>();
        }

        static GameObject CreateUiObject(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<RectTransform>();
            return go;
        }

        static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        static Text CreateText(string name, Transform parent, string content, int fontSize, FontStyle style, TextAnchor alignment)
        {
            var go = CreateUiObject(name, parent);
            var text = go.AddComponent<Text>();
            text.text = content;
            // Uses Unity's built-in legacy runtime font, so the fallback needs no project font
            // asset.
            text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.fontSize = fontSize;
            text.fontStyle = style;
            text.alignment = alignment;
            text.color = Color.white;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Text that does not fit vertically is cut off rather than overflowing the panel.
            text.verticalOverflow = VerticalWrapMode.Truncate;
            return text;
        }

        static Button CreateButton(Transform parent, string label)
        {
            var go = CreateUiObject("ButtonOk", parent);
            var image = go.AddComponent<Image>();
            image.color = new Color(0.20f, 0.55f, 1.00f, 1f);
            var button = go.AddComponent<Button>();

            var text = CreateText("Text", go.transform, label, 24, FontStyle.Bold, TextAnchor.MiddleCenter);
            Stretch(text.GetComponent<RectTransform>());
            return button;
        }

        static void SafeCall(System.Action a, string where)
        {
            // Exceptions from game code are logged with the callback name and swallowed, so a
            // faulty game cannot break the host's Update, coroutine or teardown.
            try { a(); } catch (System.Exception e) { Debug.LogError(string.Format("[MiniGameHost] 小游戏 {0} 抛异常: {1}", where, e)); }
        }
    }
}
