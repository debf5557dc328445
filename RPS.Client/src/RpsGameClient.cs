/*
 * Runs the client side of a rock-paper-scissors match: it loads a UI prefab, turns incoming
 * snapshot messages into an RpsState, and sends the local player's pick as a one-byte message.
 * RpsGameClient holds the latest snapshot, the local choice and a status line, and pushes all
 * three to RpsView on every change. The view is created only once the asynchronous prefab load
 * returns, so every call into it is null-conditional. OnEnter must come first; OnExit tears the
 * view down and resets all fields, so the same instance can be entered again.
 */
using System;
using RPS.Core;
using UnityEngine;
using XWorld.Framework;
using XWorld.Framework.Protocol;

namespace RPS.Client
{
    /// <summary>请求 UI / 渲染 prefab。</summary>
    public sealed class RpsGameClient : IGameClient
    {
        /// <summary>
        /// Both opcodes are 1, but they are used in opposite directions: this one filters received
        /// messages, ChoiceOpcode tags sent ones.
        /// </summary>
        private const ushort SnapshotOpcode = 1;
        private const ushort ChoiceOpcode = 1;

        private readonly RpsLogic _logic = new RpsLogic();
        private IGameClientCtx _ctx;
        private RpsView _view;
        private RpsState _state;
        /// <summary>
        /// Choice.None means the local player has not locked a pick this round; it gates both
        /// SubmitChoice and the buttons.
        /// </summary>
        private Choice _localChoice = Choice.None;
        private string _status = "waiting for match...";
        /// <summary>
        /// Client-side seconds since entry, summed from OnUpdate; it is separate from the
        /// snapshot's TotalElapsed.
        /// </summary>
        private float _elapsed;
        private const string UiPrefabPath = "Assets/MiniGames/RockPaperScissors/res/UI/Prefab/UI_RockPaperScissors.prefab";

        /// <summary>
        /// Makes sure an EventSystem exists before the UI is built, because uGUI buttons get no
        /// clicks without one.
        /// </summary>
        public void OnEnter(IGameClientCtx ctx)
        {
            _ctx = ctx;
            EnsureEventSystem();
            _ctx.Assets.Load(UiPrefabPath, OnPrefabLoaded);
            _ctx.Logger.Info("rps client entered");
        }

        public void OnNetMessage(NetMessage msg)
        {
            if (msg.Opcode != SnapshotOpcode) return;
            // The previous snapshot is kept only to tell when a new round has started.
            var previous = _state;
            _state = _logic.Decode(msg.Payload);
            // When a snapshot in Choose carries a new round number, the local pick is cleared so
            // the buttons work again; for example, round 2 in Reveal followed by round 3 in Choose
            // resets it. The very first snapshot never resets it, because previous is null.
            if (_state.Phase == RpsPhase.Choose && previous != null && previous.Round != _state.Round)
                _localChoice = Choice.None;
            // Winner 2 means a draw; any other value is printed as the winning seat.
            _status = _state.Phase == RpsPhase.Finished
                ? (_state.Winner == 2 ? "finished: draw" : $"finished: seat {_state.Winner} wins")
                : $"round {_state.Round} / {_state.Phase}";
            Render();
        }

        /// <summary>
        /// Only the elapsed text advances every frame; the progress bars read the last snapshot's
        /// times, so they move only when a new snapshot arrives.
        /// </summary>
        public void OnUpdate(float dt)
        {
            _elapsed += dt;
            _view?.SetElapsed(_elapsed);
            _view?.SetProgress(_state);
        }

        /// <summary>
        /// The EventSystem made in OnEnter is left in place and is reused on the next entry.
        /// </summary>
        public void OnExit()
        {
            _ctx?.Logger.Info("rps client exited");
            _view?.Destroy();
            _view = null;
            _ctx = null;
            _state = null;
            _localChoice = Choice.None;
            _status = "waiting for match...";
            _elapsed = 0f;
        }

        /// <summary>
        /// Does nothing before the first snapshot, outside Choose, or once a pick is locked, so
        /// each round sends at most one choice.
        /// </summary>
        public void SubmitChoice(Choice choice)
        {
            if (_ctx == null || _state == null) return;
            if (_state.Phase != RpsPhase.Choose) return;
            if (_localChoice != Choice.None) return;
            // Set before sending, so a second click in the same frame hits the guard above.
            _localChoice = choice;
            var writer = new PacketWriter(64);
            // The payload is the Choice enum value as a single byte.
            writer.WriteByte((byte)choice);
            _ctx.Send(new NetMessage(ChoiceOpcode, writer.ToArray()));
            _status = $"locked: {choice}";
            // Re-rendering disables the choice buttons and shows the locked status.
            Render();
        }

        private void OnPrefabLoaded(object loaded)
        {
            // The load is asynchronous; if OnExit ran first, or an earlier load already made the
            // view, the prefab is not instantiated.
            if (_ctx == null || _view != null) return;
            var prefab = loaded as GameObject;
            if (prefab == null)
            {
                _ctx.Logger.Error("rps ui prefab failed to load: " + UiPrefabPath);
                return;
            }

            var instance = UnityEngine.Object.Instantiate(prefab);
            instance.name = "UI_RockPaperScissors";
            // The UI survives scene loads; only OnExit, through RpsView.Destroy, removes it.
            UnityEngine.Object.DontDestroyOnLoad(instance);
            _view = new RpsView(instance, SubmitChoice);
            // Renders at once so a snapshot that arrived before the prefab loaded is shown.
            Render();
        }

        private void Render() => _view?.Render(_state, _localChoice, _status, _elapsed);

        private static void EnsureEventSystem()
        {
            if (UnityEngine.EventSystems.EventSystem.current != null) return;
            var go = new GameObject("EventSystem");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<UnityEngine.EventSystems.EventSystem>();
            go.AddComponent<UnityEngine.EventSystems.StandaloneInputModule>();
        }
    }

    /// <summary>
    /// Binds named children of the prefab instance and draws an RpsState on them. A missing binding
    /// is logged once and left null, and every setter skips null targets, so a partial prefab still
    /// works.
    /// </summary>
    internal sealed class RpsView
    {
        /// <summary>
        /// Phase lengths used only to scale the phase progress bar; the Reveal phase uses
        /// RevealSeconds and every other phase uses ChooseSeconds.
        /// </summary>
        private const float ChooseSeconds = 5f;
        private const float RevealSeconds = 5f;
        /// <summary>
        /// The '60s' in SetElapsed's text is a literal, so it must change along with this value.
        /// </summary>
        private const float TotalSeconds = 60f;

        private readonly GameObject _root;
        private readonly UnityEngine.UI.Button _rockButton;
        private readonly UnityEngine.UI.Button _paperButton;
        private readonly UnityEngine.UI.Button _scissorsButton;
        private readonly UnityEngine.UI.Button _confirmButton;
        private readonly TMPro.TextMeshProUGUI _phaseText;
        private readonly TMPro.TextMeshProUGUI _messageText;
        private readonly TMPro.TextMeshProUGUI _roundText;
        private readonly TMPro.TextMeshProUGUI _lockedText;
        private readonly TMPro.TextMeshProUGUI _leftScoreText;
        private readonly TMPro.TextMeshProUGUI _rightScoreText;
        private readonly TMPro.TextMeshProUGUI _leftRevealText;
        private readonly TMPro.TextMeshProUGUI _rightRevealText;
        private readonly TMPro.TextMeshProUGUI _resultText;
        private readonly TMPro.TextMeshProUGUI _totalTimeText;
        private readonly TMPro.TextMeshProUGUI _finalRowsText;
        private readonly TMPro.TextMeshProUGUI _leftNameText;
        private readonly TMPro.TextMeshProUGUI _rightNameText;
        private readonly UnityEngine.UI.Image _totalProgressFill;
        private readonly UnityEngine.UI.Image _phaseProgressFill;
        private readonly UnityEngine.UI.Image _leftChoiceIcon;
        private readonly UnityEngine.UI.Image _rightChoiceIcon;
        /// <summary>
        /// The choice sprites are read from template Images inside the prefab rather than loaded
        /// separately.
        /// </summary>
        private readonly Sprite _rockSprite;
        private readonly Sprite _paperSprite;
        private readonly Sprite _scissorsSprite;

        public RpsView(GameObject root, Action<Choice> choose)
        {
            _root = root;
            _rockButton = Find<UnityEngine.UI.Button>("Btn_Rock");
            _paperButton = Find<UnityEngine.UI.Button>("Btn_Paper");
            _scissorsButton = Find<UnityEngine.UI.Button>("Btn_Scissors");
            _confirmButton = Find<UnityEngine.UI.Button>("Btn_Confirm");
            _phaseText = Find<TMPro.TextMeshProUGUI>("Txt_Phase");
            _messageText = Find<TMPro.TextMeshProUGUI>("Txt_Message");
            _roundText = Find<TMPro.TextMeshProUGUI>("Txt_Round");
            _lockedText = Find<TMPro.TextMeshProUGUI>("Txt_Locked");
            _leftScoreText = Find<TMPro.TextMeshProUGUI>("Txt_LeftScore");
            _rightScoreText = Find<TMPro.TextMeshProUGUI>("Txt_RightScore");
            _leftRevealText = Find<TMPro.TextMeshProUGUI>("Txt_LeftReveal");
            _rightRevealText = Find<TMPro.TextMeshProUGUI>("Txt_RightReveal");
            _resultText = Find<TMPro.TextMeshProUGUI>("Txt_Result");
            _totalTimeText = Find<TMPro.TextMeshProUGUI>("Txt_TotalTime");
            _finalRowsText = Find<TMPro.TextMeshProUGUI>("Txt_FinalRows");
            _leftNameText = Find<TMPro.TextMeshProUGUI>("Txt_LeftName");
            _rightNameText = Find<TMPro.TextMeshProUGUI>("Txt_RightName");
            _totalProgressFill = Find<UnityEngine.UI.Image>("Img_TotalProgressFill");
            _phaseProgressFill = Find<UnityEngine.UI.Image>("Img_PhaseProgressFill");
            _leftChoiceIcon = Find<UnityEngine.UI.Image>("Img_LeftChoiceIcon");
            _rightChoiceIcon = Find<UnityEngine.UI.Image>("Img_RightChoiceIcon");
            _rockSprite = Find<UnityEngine.UI.Image>("Img_RockIcon")?.sprite;
            _paperSprite = Find<UnityEngine.UI.Image>("Img_PaperIcon")?.sprite;
            _scissorsSprite = Find<UnityEngine.UI.Image>("Img_ScissorsIcon")?.sprite;

            if (_rockButton != null) _rockButton.onClick.AddListener(() => choose(Choice.Rock));
            if (_paperButton != null) _paperButton.onClick.AddListener(() => choose(Choice.Paper));
            if (_scissorsButton != null) _scissorsButton.onClick.AddListener(() => choose(Choice.Scissors));
            // A click locks the pick straight away, so the confirm button is hidden.
            if (_confirmButton != null) _confirmButton.gameObject.SetActive(false);

            // The left column shows seat 0 and the right column seat 1; the right-hand name is
            // overwritten with "AI" or "Opponent" on each render.
            SetText(_leftNameText, "You");
            SetText(_rightNameText, "Opponent");
        }

        public void Render(RpsState state, Choice localChoice, string status, float elapsed)
        {
            SetText(_messageText, status);
            SetElapsed(elapsed);
            // With no snapshot yet, placeholders are shown and the buttons stay disabled.
            if (state == null)
            {
                SetText(_phaseText, "Waiting");
                SetText(_roundText, "Round -");
                SetText(_lockedText, "Locked 0/2");
                SetText(_leftScoreText, "0");
                SetText(_rightScoreText, "0");
                SetText(_leftRevealText, "Hidden");
                SetText(_rightRevealText, "Hidden");
                SetText(_resultText, "");
                SetText(_finalRowsText, "");
                SetIcon(_leftChoiceIcon, Choice.None);
                SetIcon(_rightChoiceIcon, Choice.None);
                SetButtons(false);
                SetProgress(null);
                return;
            }
            SetText(_phaseText, PhaseName(state.Phase));
            SetText(_roundText, $"Round {state.Round}");
            SetText(_leftScoreText, state.Scores[0].ToString());
            SetText(_rightScoreText, state.Scores[1].ToString());
            SetText(_lockedText, $"Locked {LockedCount(state)}/2");
            SetText(_leftRevealText, ChoiceDisplay(state.Choices[0], state.Phase));
            SetText(_rightRevealText, ChoiceDisplay(state.Choices[1], state.Phase));
            SetText(_resultText, ResultText(state));
            SetText(_finalRowsText, FinalRows(state));
            SetText(_rightNameText, state.IsAi[1] ? "AI" : "Opponent");
            SetIcon(_leftChoiceIcon, state.Choices[0]);
            SetIcon(_rightChoiceIcon, state.Choices[1]);
            // Buttons are clickable only in Choose and only until the local pick is locked.
            SetButtons(state.Phase == RpsPhase.Choose && localChoice == Choice.None);
            SetProgress(state);
        }

        public void SetElapsed(float elapsed)
        {
            SetText(_totalTimeText, $"{elapsed:0.0}s / 60s");
        }

        public void SetProgress(RpsState state)
        {
            if (_totalProgressFill != null)
                _totalProgressFill.fillAmount = state == null ? 0f : Mathf.Clamp01(state.TotalElapsed / TotalSeconds);
            if (_phaseProgressFill != null)
            {
                if (state == null)
                {
                    _phaseProgressFill.fillAmount = 0f;
                    return;
                }
                // Example: in Reveal with PhaseElapsed 2.5 the fill is 2.5/5 = 0.5.
                var total = state.Phase == RpsPhase.Reveal ? RevealSeconds : ChooseSeconds;
                _phaseProgressFill.fillAmount = Mathf.Clamp01(state.PhaseElapsed / total);
            }
        }

        public void Destroy()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root);
        }

        private T Find<T>(string name) where T : UnityEngine.Component
        {
            // Includes inactive children and returns the first name match. If that object lacks a
            // T component, the result is null with no warning. Each call walks the whole
            // hierarchy.
            var transforms = _root.GetComponentsInChildren<Transform>(true);
            for (var i = 0; i < transforms.Length; i++)
                if (transforms[i].name == name) return transforms[i].GetComponent<T>();
            Debug.LogWarning("[RpsView] Missing UI binding: " + name);
            return null;
        }

        private void SetButtons(bool interactable)
        {
            if (_rockButton != null) _rockButton.interactable = interactable;
            if (_paperButton != null) _paperButton.interactable = interactable;
            if (_scissorsButton != null) _scissorsButton.interactable = interactable;
        }

        private void SetIcon(UnityEngine.UI.Image image, Choice choice)
        {
            if (image == null) return;
            // None, or any other value, gives no sprite.
            var sprite = choice == Choice.Scissors ? _scissorsSprite
                : choice == Choice.Paper ? _paperSprite
                : choice == Choice.Rock ? _rockSprite
                : null;
            image.sprite = sprite;
            // Disabling the Image hides it; otherwise an Image with no sprite would draw as a
            // plain rectangle.
            image.enabled = sprite != null;
        }

        private static void SetText(TMPro.TextMeshProUGUI text, string value)
        {
            if (text != null) text.text = value ?? "";
        }

        private static int LockedCount(RpsState state)
        {
            var count = 0;
            if (state.Choices[0] != Choice.None) count++;
            if (state.Choices[1] != Choice.None) count++;
            return count;
        }

        /// <summary>
        /// During Choose, a made pick shows only as "Locked"; in any later phase its name is
        /// revealed.
        /// </summary>
        private static string ChoiceDisplay(Choice choice, RpsPhase phase)
        {
            if (choice == Choice.None) return "Hidden";
            if (phase != RpsPhase.Choose) return ChoiceName(choice);
            return "Locked";
        }

        private static string ChoiceName(Choice c) => c switch
        {
            Choice.Rock => "Rock",
            Choice.Paper => "Paper",
            Choice.Scissors => "Scissors",
            _ => "-",
        };

        /// <summary>
        /// Any phase other than Choose or Reveal is labelled Finished.
        /// </summary>
        private static string PhaseName(RpsPhase phase) => phase switch
        {
            RpsPhase.Choose => "Choose",
            RpsPhase.Reveal => "Reveal",
            _ => "Finished",
        };

        private static string ResultText(RpsState state)
        {
            if (state.Phase != RpsPhase.Finished) return "";
            // Uses the same winner encoding as the client's status line, where 2 means a draw.
            return state.Winner == 2 ? "Draw" : $"Seat {state.Winner} wins";
        }

        private static string FinalRows(RpsState state)
        {
            if (state.Phase != RpsPhase.Finished) return "";
            return $"Final score  {state.Scores[0]} : {state.Scores[1]}";
        }
    }
}
