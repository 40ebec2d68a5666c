/*
 * Shows a three-option pace picker for a club race group and reports the chosen pace through
 * caller-supplied callbacks. The static Open asks BaseCreate to clone the canvas, then finds the
 * instance through the service locator and calls Show, which clears the pace data, sends an
 * entry-info request with an empty argument, renders a snapshot and shows the canvas. Refresh
 * repaints the open picker from a fresh snapshot and keeps the current selection. Confirm, cancel
 * and dismiss all clear the stored callbacks before hiding, and any callback runs only after
 * hiding. A static serial drops stale clone completions, and the static IsOpened flag follows
 * ShowCanvas and HideCanvas.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.Singleton;

namespace Utility
{
    public class CanvasClubRaceGroupPace : BaseUIController,
        Event.IEventListener<LobbyEvent>
    {
        /// <summary>
        /// Produces opt_Pace0 through opt_Pace2, so each node's digit is the pace index used in
        /// _options, PaceName and the snapshot arrays.
        /// </summary>
        private const string OptionNodeFormat = "opt_Pace{0}";
        /// <summary>
        /// Each listed node is deactivated in InitializeUI if it exists; missing ones are skipped
        /// through the null-conditional.
        /// </summary>
        private static readonly string[] RetiredNodes =
        {
            "img_StatusBox", "txt_Status", "txt_NoteDraw",
        };
        private static readonly string[] RetiredOptionNodes =
        {
            "txt_Preview", "img_Divider", "txt_PaceTip",
        };

        private UnityEngine.UI.Text _note;
        private UnityEngine.UI.Text _hint;
        private UnityEngine.UI.Text _title;
        private UnityEngine.UI.Text _confirm;
        private UnityEngine.GameObject _confirmOff;
        /// <summary>
        /// One slot per pace; a slot stays null when its option node is missing, and Render and
        /// SelectPace skip such slots.
        /// </summary>
        private readonly PaceOption[] _options = new PaceOption[3];
        /// <summary>
        /// Open and Close both increment this, and a clone callback shows the canvas only if its
        /// captured serial still matches. For example, Open takes serial 1 and Close raises it to
        /// 2, so the callback sees 1 != 2 and returns without showing or calling onCancel.
        /// </summary>
        private static int _openSerial;

        private int _selectedPace;
        /// <summary>
        /// Set in Render and read by SelectPace, for the confirm text, and by OnClickConfirm, to
        /// block the confirm.
        /// </summary>
        private bool _noRuns;
        /// <summary>
        /// When true, the run-count and race-closed checks are skipped; ClearCallbacks resets it to
        /// false.
        /// </summary>
        private bool _forceJoin;
        private Action<int> _onConfirm;
        private Action _onCancel;

        public static bool IsOpened { get; private set; }

        public static void Open(Action<int> onConfirm, Action onCancel, bool forceJoin = false)
        {
            var serial = ++_openSerial;
            Singleton<BaseCreate>.Inst.CloneClubRaceGroupPace(() =>
            {
                if (serial != _openSerial)
                {
                    return;
                }

                var canvas = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasClubRaceGroupPace>();
                // If no instance is registered, the cancel callback runs so the request still ends
                // with a result.
                if (canvas == null)
                {
                    onCancel?.Invoke();
                    return;
                }

                canvas.Show(onConfirm, onCancel, forceJoin);
            });
        }

        public static void Close()
        {
            // The serial is bumped even when nothing is open, so a clone still in progress will
            // not show the picker.
            _openSerial++;
            if (!IsOpened || !Singleton<BaseCreate>.Inst.IsCreateClubRaceGroupPace)
            {
                return;
            }

            // Dismiss hides without calling onCancel, unlike Cancel.
            MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasClubRaceGroupPace>()?.Dismiss();
        }

        public static void Cancel()
        {
            // Unlike Close, this leaves the serial alone and goes through OnClickCancel, so the
            // caller's cancel callback runs.
            if (!IsOpened || !Singleton<BaseCreate>.Inst.IsCreateClubRaceGroupPace)
            {
                return;
            }

            MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasClubRaceGroupPace>()?.OnClickCancel();
        }

        public override void ShowCanvas()
        {
            base.ShowCanvas();
            IsOpened = true;
        }

        public override void HideCanvas()
        {
            base.HideCanvas();
            IsOpened = false;
        }

        /// <summary>
        /// Leaving the group closes the picker silently; neither callback is invoked.
        /// </summary>
        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.ClubRaceGroupLeave)
            {
                Dismiss();
            }
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();

            _title = SelectText("txt_Title");
            _note = SelectText("txt_Note");
            foreach (var node in RetiredNodes)
            {
                Select(node)?.SetActive(false);
            }
            _hint = SelectText("txt_Hint");
            CloseHintFlash.Attach(_hint);
            _confirm = SelectText("txt_Confirm");
            _confirmOff = Select("img_ConfirmOff");

            for (var pace = 0; pace < 3; pace++)
            {
                var root = Select(string.Format(OptionNodeFormat, pace))?.transform;
                if (root == null)
                {
                    continue;
                }

                // The overtake node is looked up separately so both its GameObject and its inner
                // text can be stored.
                var overtake = root.Find("img_Overtake");
                foreach (var node in RetiredOptionNodes)
                {
                    root.Find(node)?.gameObject.SetActive(false);
                }
                _options[pace] = new PaceOption
                {
                    Selected = root.Find("img_Selected")?.gameObject,
                    Name = root.Find("txt_Name")?.GetComponent<UnityEngine.UI.Text>(),
                    Meters = root.Find("txt_Meters")?.GetComponent<UnityEngine.UI.Text>(),
                    Win = root.Find("txt_Win")?.GetComponent<UnityEngine.UI.Text>(),
                    Lose = root.Find("txt_Lose")?.GetComponent<UnityEngine.UI.Text>(),
                    WinLabel = root.Find("txt_WinLabel")?.GetComponent<UnityEngine.UI.Text>(),
                    LoseLabel = root.Find("txt_LoseLabel")?.GetComponent<UnityEngine.UI.Text>(),
                    Overtake = overtake?.gameObject,
                    OvertakeText = overtake?.Find("txt_Overtake")?.GetComponent<UnityEngine.UI.Text>(),
                };
            }
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            BindClick("btn_CloseView", OnClickCancel, UI.SoundType.Cancel);
            BindClick("img_Mask", OnClickCancel, UI.SoundType.Cancel);
            BindClick("btn_Confirm", OnClickConfirm);

            for (var pace = 0; pace < 3; pace++)
            {
                // A for-loop variable is shared by all iterations, so without this copy every
                // lambda would read its final value of 3.
                var captured = pace;
                BindClick(string.Format(OptionNodeFormat, pace), () => SelectPace(captured));
            }
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            Event.EventMGR.Subscribe(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            Event.EventMGR.UnSubscribe(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // The canvas starts hidden until Show is called.
            HideCanvas();
        }

        private void Show(Action<int> onConfirm, Action onCancel, bool forceJoin)
        {
            _forceJoin = forceJoin;
            _onConfirm = onConfirm;
            _onCancel = onCancel;
            // Clearing first means the render just below uses a snapshot built from cleared state.
            ClubRaceGroupPaceDefine.Clear();
            Singleton<ClientSend>.Inst.ClubRaceGroupEntryInfo("");
            Render(ClubRaceGroupPaceDefine.BuildSnapshot());
            ShowCanvas();
        }

        /// <summary>Repaint from fresh state if still open.</summary>
        public void Refresh()
        {
            if (!IsShow)
            {
                return;
            }

            // Render resets the selection to snapshot.LastPace, so the current choice is saved and
            // reapplied afterwards.
            var kept = _selectedPace;
            Render(ClubRaceGroupPaceDefine.BuildSnapshot());
            SelectPace(kept);
        }

        private void Render(PaceSnapshot snapshot)
        {
            SetText(_title, ClubRaceGroupPaceDefine.Title.Get());
            SetText(_note, ClubRaceGroupPaceDefine.NoteDraw.Get());
            SetText(_hint, ClubRaceGroupPaceDefine.TapClose.Get());
            // A forced join is never blocked. With live status the snapshot's RunsLeft decides;
            // otherwise the last group info decides, and with no info the picker is not blocked.
            // For example, RunsLeft 0 while not forced gives true, which shows img_ConfirmOff and
            // switches the confirm text to the no-runs message.
            _noRuns = !_forceJoin && (snapshot.HasStatus
                ? snapshot.RunsLeft <= 0
                : Lobby.SocietiesRaceGroupDefine.LastInfo != null
                  && Lobby.SocietiesRaceGroupDefine.MyRunsLeft(Lobby.SocietiesRaceGroupDefine.LastInfo) <= 0);
            _confirmOff?.SetActive(_noRuns);

            for (var pace = 0; pace < 3; pace++)
            {
                var option = _options[pace];
                if (option == null)
                {
                    continue;
                }

                // WinM and LoseM are indexed by pace, so the snapshot must hold an entry for each
                // of the three options.
                var win = snapshot.WinM[pace];
                var lose = snapshot.LoseM[pace];
                SetText(option.Name, ClubRaceGroupPaceDefine.PaceName[pace].Get());
                SetText(option.Meters, ClubRaceGroupPaceDefine.PaceMeters.Format(
                    Lobby.SocietiesRaceGroupDefine.ResultWin.Get(), Lobby.SocietiesRaceGroupDefine.SignedNumber(win),
                    Lobby.SocietiesRaceGroupDefine.ResultLose.Get(), Lobby.SocietiesRaceGroupDefine.SignedNumber(lose)));
                SetText(option.Win, ClubRaceGroupPaceDefine.MetersValue.Format(
                    Lobby.SocietiesRaceGroupDefine.SignedNumber(win)));
                SetText(option.Lose, ClubRaceGroupPaceDefine.MetersValue.Format(
                    Lobby.SocietiesRaceGroupDefine.SignedNumber(lose)));
                SetText(option.WinLabel, ClubRaceGroupPaceDefine.WinLabel.Get());
                SetText(option.LoseLabel, ClubRaceGroupPaceDefine.LoseLabel.Get());

                // Overtake badge only with live status.
                var overtake = false;
                if (snapshot.HasStatus)
                {
                    // The delta combines the round's net and contribution meters with this
                    // option's win meters, and the badge appears when CanOvertake accepts it
                    // against the gap to the position ahead.
                    var delta = ClubRaceGroupPaceDefine.ContribDelta(snapshot.RoundNetM, snapshot.RoundContribM, win);
                    overtake = ClubRaceGroupPaceDefine.CanOvertake(delta, snapshot.GapAheadM);
                }
                SetText(option.OvertakeText, ClubRaceGroupPaceDefine.Overtake.Get());
                option.Overtake?.SetActive(overtake);
            }

            // This comes after _noRuns is set because SelectPace builds the confirm text from it.
            SelectPace(snapshot.LastPace);
        }

        private void SelectPace(int pace)
        {
            // The ClampPace result is stored and then indexes PaceName and the option highlights.
            _selectedPace = ClubRaceGroupPaceDefine.ClampPace(pace);
            for (var i = 0; i < 3; i++)
            {
                _options[i]?.Selected?.SetActive(i == _selectedPace);
            }
            SetText(_confirm, _noRuns
                ? Lobby.SocietiesRaceGroupDefine.CtaNoRuns.Get()
                : ClubRaceGroupPaceDefine.ConfirmWithPace.Format(ClubRaceGroupPaceDefine.PaceName[_selectedPace].Get()));
        }

        private void OnClickConfirm()
        {
            if (_noRuns)
            {
                // Zero runs: confirm cannot start a race; explain instead.
                TipEvent.Trigger(TipEventType.Fade, Lobby.SocietiesRaceGroupDefine.CtaNoRuns.Get());
                return;
            }

            // BlockIfRaceClosed returning true stops the confirm; a forced join skips this check.
            if (!_forceJoin && Lobby.SocietiesRaceGroupDefine.BlockIfRaceClosed())
            {
                return;
            }
            // The callback, selection and forced flag are copied first because ClearCallbacks
            // nulls the callbacks and resets _forceJoin.
            var callback = _onConfirm;
            var selected = _selectedPace;
            var forced = _forceJoin;
            ClearCallbacks();
            HideCanvas();
            ClubRaceGroupPaceDefine.SetSelectedPace(selected, forced);
            // The callback receives the pace read back from ClubRaceGroupPaceDefine after
            // SetSelectedPace, not _selectedPace directly.
            callback?.Invoke(ClubRaceGroupPaceDefine.SelectedPace);
        }

        private void OnClickCancel()
        {
            // Callbacks are cleared before invoking, so a callback that reopens the picker keeps
            // the new callbacks it passed in.
            var callback = _onCancel;
            ClearCallbacks();
            HideCanvas();
            callback?.Invoke();
        }

        /// <summary>
        /// Does nothing when already hidden, and never invokes a callback.
        /// </summary>
        private void Dismiss()
        {
            if (!IsShow)
            {
                return;
            }

            ClearCallbacks();
            HideCanvas();
        }

        private void ClearCallbacks()
        {
            _onConfirm = null;
            _onCancel = null;
            _forceJoin = false;
        }

        private GameObject Select(string node)
        {
            return Other.Utilities.Select(RootTransformCache, transform, node);
        }

        private UnityEngine.UI.Text SelectText(string node)
        {
            return Select(node)?.GetComponent<UnityEngine.UI.Text>();
        }

        /// <summary>
        /// A missing node is skipped silently. GetOrAddComponent reuses an existing component, so
        /// binding the same node again replaces its click action and sound.
        /// </summary>
        private void BindClick(string node, Action call, Utility.UI.SoundType soundType = Utility.UI.SoundType.ButtonClick)
        {
            var target = Select(node);
            if (target == null)
            {
                return;
            }

            var clickEvent = target.GetOrAddComponent<Utility.UI.ClickEventWithSound>();
            clickEvent.SoundType = soundType;
            clickEvent.OnClickCall = call;
        }

        /// <summary>
        /// A null target is ignored, and a null value is written as an empty string.
        /// </summary>
        private static void SetText(UnityEngine.UI.Text target, string value)
        {
            if (target != null)
            {
                target.text = value ?? string.Empty;
            }
        }

        /// <summary>
        /// Holds the UI references for one pace option; any field may be null when its child node
        /// is missing, so every use goes through null checks.
        /// </summary>
        private class PaceOption
        {
            public GameObject Selected;
            public UnityEngine.UI.Text Name;
            public UnityEngine.UI.Text Meters;
            public UnityEngine.UI.Text Win;
            public UnityEngine.UI.Text Lose;
            public UnityEngine.UI.Text WinLabel;
            public UnityEngine.UI.Text LoseLabel;
            public GameObject Overtake;
            public UnityEngine.UI.Text OvertakeText;
        }
    }
}
