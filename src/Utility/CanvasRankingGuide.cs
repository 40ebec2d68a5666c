/*
 * Drives a step-by-step lobby guide toward ranking mode. Each step's integer key is both the
 * localization key of the text shown and the progress value stored through UserEditorHandler, so
 * the guide can resume after a reload. Taps on the touch button and on four tip buttons move the
 * key up by one and open the next tip, while an async loop per visible tip keeps its button and
 * frame on a lobby entry every frame. Loading, lobby and logout events hide the guide without
 * clearing progress; only Finish writes the done value. TryRestore waits until the loading loop
 * has hidden.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Spine.Unity;
using Utility.Other;
using Cysharp.Threading.Tasks;
using Lobby;
using Utility;
using Utility.Event;
using Vector3 = UnityEngine.Vector3;
using BaseService;

namespace Utility
{
    public class CanvasRankingGuide : BaseUIController, IEventListener<CavLoadingEvent>, IEventListener<LobbyEvent>, IEventListener<BaseServiceEvent>
    {
        // ============ Public Interface ============

        public void ShowFromStart()
        {
            // ShowCanvas refreshes the text without persisting, so the start key is written here
            // to mark the guide as begun.
            ShowCanvas();
            Utility.Singleton.Singleton<UserEditorHandler>.Inst.SetRankingGuideStatePoint(ContentKeyStart);
        }

        /// <summary>
        /// Resumes a guide left in progress by rebuilding the screen for the stored key; it does
        /// nothing if the guide is already running or the stored value is outside the key range,
        /// such as StateDone.
        /// </summary>
        public void TryRestore()
        {
            if (_running) return;
            int key = Utility.Singleton.Singleton<UserEditorHandler>.Inst.RankingGuideStatePoint;
            if (!IsInProgressKey(key)) return;
            // Defer while the loading loop is showing; restore once it hides.
            if (_loadingShowing) { _pendingRestore = true; return; }
            RestoreToKey(key);
        }

        public static bool IsInProgress => IsInProgressKey(Utility.Singleton.Singleton<UserEditorHandler>.Inst.RankingGuideStatePoint);

        /// <summary>
        /// Inclusive range over the seven step keys: 8300 through 8306 count as in progress, while
        /// StateDone (0) and any other value do not.
        /// </summary>
        private static bool IsInProgressKey(int key) => key >= ContentKeyStart && key <= KeyTip4End;

        public void OnEventTrigger(CavLoadingEvent events)
        {
            switch (events.Type)
            {
                case CavLoadingEventType.ShowLoop:
                    // The field starts true, so a TryRestore before the first HideLoop is
                    // deferred.
                    _loadingShowing = true;
                    break;
                case CavLoadingEventType.HideLoop:
                    _loadingShowing = false;
                    // RestoreToKey reads the stored key again at this point rather than using the
                    // value TryRestore saw.
                    if (_pendingRestore)
                    {
                        _pendingRestore = false;
                        RestoreToKey(Utility.Singleton.Singleton<UserEditorHandler>.Inst.RankingGuideStatePoint);
                    }
                    break;
                // The loading's progress done (LoadingService's bar at 100%, a match's loading), which the LobbyEvent
                // eLoadingProgressDone below means; nothing raises that one.
                case CavLoadingEventType.LoadingFinish:
                    // Hides the guide without touching the stored key, so progress survives for a
                    // later TryRestore.
                    CloseAllTips();
                    HideCanvas();
                    break;
            }
        }

        /// <summary>
        /// Resets the screen to the first step with all tips hidden, the touch prompt shown and the
        /// default layout; RestoreToKey changes the key and tips after this call.
        /// </summary>
        public override void ShowCanvas()
        {
            base.ShowCanvas();
            // _running gates TryRestore and keeps the tip-tracking loops alive; HideCanvas clears
            // it, which ends them.
            _running = true;
            if (_btnSkip != null) _btnSkip.SetActive(false);
            if (_tipBtnList != null) _tipBtnList.SetActive(false);
            GuideNodeUtility.SetTip(_tip1, _tipFrame1, false);
            GuideNodeUtility.SetTip(_tip2, _tipFrame2, false);
            GuideNodeUtility.SetTip(_tip3, _tipFrame3, false);
            GuideNodeUtility.SetTip(_tip4, _tipFrame4, false);
            if (_btnTouch != null) _btnTouch.SetActive(true);
            ResetLayoutToDefault();
            GuideNodeUtility.ApplyTipTitle(_txtTitle);
            _contentKey = ContentKeyStart;
            // persist is false so showing the canvas never overwrites a stored mid-guide key;
            // RestoreToKey persists the real key afterwards.
            RefreshContent(persist: false);
        }

        public override void HideCanvas()
        {
            base.HideCanvas();
            _running = false;
        }

        // ============ BaseUIController overrides ============

        protected override void InitializeUI()
        {
            base.InitializeUI();
            _tipBtnList = Utilities.Select(RootTransformCache, transform, "TipBtnList");
            _tip1 = Utilities.Select(RootTransformCache, transform, "Tip1");
            _tip2 = Utilities.Select(RootTransformCache, transform, "Tip2");
            _tip3 = Utilities.Select(RootTransformCache, transform, "Tip3");
            _tip4 = Utilities.Select(RootTransformCache, transform, "Tip4");
            _tipFrame1 = Utilities.Select(RootTransformCache, transform, "TipFrame1");
            _tipFrame2 = Utilities.Select(RootTransformCache, transform, "TipFrame2");
            _tipFrame3 = Utilities.Select(RootTransformCache, transform, "TipFrame3");
            _tipFrame4 = Utilities.Select(RootTransformCache, transform, "TipFrame4");
            _btnTouch = Utilities.Select(RootTransformCache, transform, "btn_touch");
            _btnSkip = Utilities.Select(RootTransformCache, transform, "btn_skip");
            var txtContent = Utilities.Select(RootTransformCache, transform, "txt_Content");
            // A missing txt_Content node leaves _txtContent null, which RefreshContent checks.
            _txtContent = txtContent != null ? txtContent.GetComponent<Text>() : null;
            _canvas = GetComponent<Canvas>();
            var tipFrameObj = Utilities.Select(RootTransformCache, transform, "TipFrame");
            _tipFrame = tipFrameObj != null ? tipFrameObj.GetComponent<RectTransform>() : null;
            _txtTitle = GuideNodeUtility.FindTipTitle(tipFrameObj, gameObject);
            _imgBgFrame = Utilities.Select(RootTransformCache, transform, "Img_BgFrame");
            // Order matters: index i of these arrays is the tip index used by StartTipTracking and
            // GetTipTarget, 0 for Tip1 through 3 for Tip4.
            var tips = new GameObject[] { _tip1, _tip2, _tip3, _tip4 };
            var tipFrames = new GameObject[] { _tipFrame1, _tipFrame2, _tipFrame3, _tipFrame4 };
            CacheTipAlignNodes(tips, tipFrames);
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            CanvasGuide.BindGuideClick(_btnTouch, OnClickTouch);
            CanvasGuide.BindGuideClick(_btnSkip, OnClickSkip);
            // Each tip's click comes from its btn_Tip child, the same node CacheTipAlignNodes
            // moves onto the lobby target.
            WireTipButton(_tip1, OnClickTip1);
            WireTipButton(_tip2, OnClickTip2);
            WireTipButton(_tip3, OnClickTip3);
            WireTipButton(_tip4, OnClickTip4);
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            Event.EventMGR.Subscribe<CavLoadingEvent>(this);
            Event.EventMGR.Subscribe<LobbyEvent>(this);
            Event.EventMGR.Subscribe<BaseServiceEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            Event.EventMGR.UnSubscribe<CavLoadingEvent>(this);
            Event.EventMGR.UnSubscribe<LobbyEvent>(this);
            Event.EventMGR.UnSubscribe<BaseServiceEvent>(this);
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.eLoadingProgressDone)
            {
                CloseAllTips();
                HideCanvas();
            }
        }

        public void OnEventTrigger(BaseServiceEvent events)
        {
            if (events.Type == BaseServiceEventType.TriggerLogOut)
            {
                // Logout also leaves the stored key as it is.
                CloseAllTips();
                HideCanvas();
            }
        }

        private void CloseAllTips()
        {
            // Bumping the version makes every running TrackTipAsync loop fail its version check
            // and stop on its next pass.
            _tipTrackVersion++;
            if (_tipBtnList != null) _tipBtnList.SetActive(false);
            GuideNodeUtility.SetTip(_tip1, _tipFrame1, false);
            GuideNodeUtility.SetTip(_tip2, _tipFrame2, false);
            GuideNodeUtility.SetTip(_tip3, _tipFrame3, false);
            GuideNodeUtility.SetTip(_tip4, _tipFrame4, false);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // Starts hidden, so _running stays false until ShowFromStart or TryRestore shows the
            // canvas.
            HideCanvas();
        }

        private void RefreshContent(bool persist = true)
        {
            if (_txtContent != null)
            {
                // The step key doubles as the localization key; for example, key 8302 looks up the
                // string "8302".
                string localized = Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString(_contentKey.ToString());
                _txtContent.text = localized;
            }
            // Stores the key as the progress point, so TryRestore can resume at this step.
            if (persist)
                Utility.Singleton.Singleton<UserEditorHandler>.Inst.SetRankingGuideStatePoint(_contentKey);
        }

        private void AdvanceContent()
        {
            // Keys are consecutive in flow order, so adding one moves to the next step; for
            // example, 8304 (KeyTip3) becomes 8305 (KeyBtnTouch3).
            _contentKey++;
            RefreshContent();
        }

        private void RestoreToKey(int key)
        {
            // ShowCanvas first resets everything to the start state, then the switch rebuilds only
            // what the stored step needs; keys with no case (the start key and both touch keys)
            // come back as the touch prompt over the default layout.
            ShowCanvas();
            switch (key)
            {
                case KeyTip1:
                    OpenTipOnly(_tip1, _tipFrame1, 0);
                    break;
                case KeyTip2:
                    OpenTipOnly(_tip2, _tipFrame2, 1);
                    // Tips 2 and 3 need the lobby mode list open again, as it was after
                    // OnClickTip1 first opened it.
                    OpenModeLayout();
                    break;
                case KeyTip3:
                    OpenTipOnly(_tip3, _tipFrame3, 2);
                    OpenModeLayout();
                    break;
                case KeyTip4End:
                    // The touch button that ShowCanvas enabled stays active here, as on the
                    // forward path where OnClickTip3 enabled it, so a tap or Tip4 finishes the
                    // guide.
                    if (_tipBtnList != null) _tipBtnList.SetActive(true);
                    GuideNodeUtility.SetTip(_tip4, _tipFrame4, true);
                    StartTipTracking(3);
                    break;
            }
            _contentKey = key;
            // Persists the same key again and loads its text.
            RefreshContent();
        }

        private void OpenTipOnly(GameObject tip, GameObject frame, int index)
        {
            // Tips 1 to 3 replace the touch prompt; the user advances by pressing the tip itself.
            if (_btnTouch != null) _btnTouch.SetActive(false);
            if (_tipBtnList != null) _tipBtnList.SetActive(true);
            GuideNodeUtility.SetTip(tip, frame, true);
            StartTipTracking(index);
        }

        private void CacheTipAlignNodes(GameObject[] tips, GameObject[] tipFrames)
        {
            // Expects both arrays to hold at least TipCount entries, in tip index order.
            for (int i = 0; i < TipCount; i++)
            {
                _tips[i] = tips[i];
                var btnObj = GuideNodeUtility.FindChildByName(tips[i], "btn_Tip");
                _tipBtns[i] = btnObj != null ? btnObj.GetComponent<RectTransform>() : null;
                _tipFrameAnis[i] = FindFrameAni(tipFrames[i]);
                var spine = _tipFrameAnis[i] != null ? _tipFrameAnis[i].GetComponentInChildren<SkeletonGraphic>(true) : null;
                _tipFrameSpines[i] = spine != null ? spine.transform : null;
                // Captured once from the prefab as the reference values handed to FitTipSizeTo on
                // every alignment; a missing node leaves its entry at the zero default.
                if (_tipBtns[i] != null)
                    _tipBtnBaseSizes[i] = _tipBtns[i].sizeDelta;
                if (_tipFrameSpines[i] != null)
                    _tipFrameSpineBaseScales[i] = _tipFrameSpines[i].localScale;
                // The frame's authored offset from the button: a frame at (0, 150) and a button at
                // (0, 30) give (0, 120); AlignTip passes this offset for the frame and zero for
                // the button.
                if (_tipBtns[i] != null && _tipFrameAnis[i] != null)
                    _tipFrameOffsets[i] = _tipFrameAnis[i].anchoredPosition - _tipBtns[i].anchoredPosition;
            }
        }

        /// <summary>Finds the first "FrameAni*" child RectTransform of a tip frame prefab.</summary>
        private static RectTransform FindFrameAni(GameObject tipFrame)
        {
            if (tipFrame == null) return null;
            var parent = tipFrame.transform;
            for (int i = 0; i < parent.childCount; i++)
            {
                var child = parent.GetChild(i);
                if (child.name.StartsWith("FrameAni"))
                    return child as RectTransform;
            }
            return null;
        }

        private void StartTipTracking(int index)
        {
            // Pre-increment gives the new loop a version no older loop holds, so starting a tip
            // stops the previous tip's loop.
            int version = ++_tipTrackVersion;
            TrackTipAsync(index, version).Forget();
        }

        private async UniTaskVoid TrackTipAsync(int index, int version)
        {
            // The token cancels the Yield when this component is destroyed.
            var token = this.GetCancellationTokenOnDestroy();
            // Exits when the canvas hides, when a newer tracking call or CloseAllTips bumps the
            // version, or when the tip node is missing or inactive.
            while (_running && version == _tipTrackVersion && _tips[index] != null && _tips[index].activeInHierarchy)
            {
                AlignTip(index);
                // Waiting for PostLateUpdate runs the next alignment after that frame's Update and
                // LateUpdate, so a moving lobby target is followed once per frame.
                await UniTask.Yield(PlayerLoopTiming.PostLateUpdate, token);
            }
        }

        private void AlignTip(int index)
        {
            var target = GetTipTarget(index);
            // A missing lobby or an inactive target skips this frame and leaves the tip where it
            // was; the loop keeps trying.
            if (target == null || !target.gameObject.activeInHierarchy)
                return;
            GuideNodeUtility.MoveNodeOnto(_tipBtns[index], target, _canvas, Vector2.zero);
            GuideNodeUtility.MoveNodeOnto(_tipFrameAnis[index], target, _canvas, _tipFrameOffsets[index]);
            // Resizes the button and frame spine from their cached base values to fit the target,
            // padded by TipFitPadding.
            GuideNodeUtility.FitTipSizeTo(_tipBtns[index], _tipBtnBaseSizes[index],
                _tipFrameSpines[index], _tipFrameSpineBaseScales[index], target, TipFitPadding, _canvas);
        }

        // Tip index -> the lobby mode entry this tip guides toward.
        private static RectTransform GetTipTarget(int index)
        {
            // Looks the lobby up on each call, so a missing service yields null and AlignTip skips
            // that frame.
            var lobby = Utility.Singleton.MonoSingleton<LobbyServiceLocator>.Inst.GetService<CanvasLobby>();
            if (lobby == null) return null;
            switch (index)
            {
                case 0: return lobby.GetSetModeEntryRect();      // TIP 1: Setting Mode
                case 1: return lobby.GetRankingModeItemRect();   // TIP 2: Ranking Mode
                case 2: return lobby.GetModeTypeEntryRect();     // TIP 3: Mode Type
                case 3: return lobby.GetStartBattleEntryRect();  // TIP 4: START
                default: return null;
            }
        }

        private static void WireTipButton(GameObject tip, Action onClick)
        {
            CanvasGuide.BindGuideClick(GuideNodeUtility.FindChildByName(tip, "btn_Tip"), onClick);
        }

        private void OnClickTouch()
        {
            // Keys 8302 to 8304 have no case, so the switch ignores taps at those steps.
            switch (_contentKey)
            {
                case ContentKeyStart:
                    AdvanceContent();
                    break;
                case KeyBtnTouch2:
                    AdvanceContent();
                    // From here the user advances by pressing Tip1's own button.
                    if (_btnTouch != null) _btnTouch.SetActive(false);
                    if (_tipBtnList != null) _tipBtnList.SetActive(true);
                    GuideNodeUtility.SetTip(_tip1, _tipFrame1, true);
                    StartTipTracking(0);
                    break;
                case KeyBtnTouch3:
                    AdvanceContent();
                    if (_tipBtnList != null) _tipBtnList.SetActive(true);
                    GuideNodeUtility.SetTip(_tip4, _tipFrame4, true);
                    StartTipTracking(3);
                    // Leaves the current-rank view entered in OnClickTip3: restores the default
                    // sorting order and frame position and raises HideCurrentRank.
                    ExitCurrentRankViewLayout();
                    break;
                case KeyTip4End:
                    Finish();
                    break;
            }
        }

        private void OnClickTip1()
        {
            // Each tip click hides its own tip, advances one key and opens the next tip, so the
            // visible tip and the stored key stay in step.
            GuideNodeUtility.SetTip(_tip1, _tipFrame1, false);
            AdvanceContent();
            GuideNodeUtility.SetTip(_tip2, _tipFrame2, true);
            StartTipTracking(1);
            OpenModeLayout();
        }

        /// <summary>Opens the lobby mode selection layout (mode switch handling is TIP 2's job).</summary>
        private static void OpenModeLayout()
        {
            var lobby = Utility.Singleton.MonoSingleton<LobbyServiceLocator>.Inst.GetService<CanvasLobby>();
            lobby?.OpenModeList();
        }

        private void EnterCurrentRankViewLayout()
        {
            // Raises the guide from sorting order 1001 to 3001 and moves the tip frame from y -100
            // to -900 while the current rank shows; ResetLayoutToDefault reverses both.
            if (_canvas != null)
                _canvas.sortingOrder = CanvasOrderAboveCurrentRank;
            SetTipFramePosY(TipFramePosYCurrentRank);
            if (_imgBgFrame != null) _imgBgFrame.SetActive(false);
        }

        private void ExitCurrentRankViewLayout()
        {
            ResetLayoutToDefault();
            CurrentRankEvent.Trigger(CurrentRankEventType.HideCurrentRank);
        }

        private void ResetLayoutToDefault()
        {
            if (_imgBgFrame != null) _imgBgFrame.SetActive(true);
            if (_canvas != null) _canvas.sortingOrder = CanvasOrderDefault;
            SetTipFramePosY(TipFramePosYDefault);
        }

        private void SetTipFramePosY(float y)
        {
            // Changes only y and keeps the frame's x position.
            if (_tipFrame == null) return;
            var pos = _tipFrame.anchoredPosition;
            pos.y = y;
            _tipFrame.anchoredPosition = pos;
        }

        private void OnClickTip2()
        {
            GuideNodeUtility.SetTip(_tip2, _tipFrame2, false);
            AdvanceContent();
            GuideNodeUtility.SetTip(_tip3, _tipFrame3, true);
            StartTipTracking(2);
            var lobby = Utility.Singleton.MonoSingleton<LobbyServiceLocator>.Inst.GetService<CanvasLobby>();
            // Ranking mode is selected after tracking starts; the Tip3 loop retries while its
            // target is missing or inactive.
            lobby?.SelectRankingMode();
        }

        private void OnClickTip3()
        {
            GuideNodeUtility.SetTip(_tip3, _tipFrame3, false);
            AdvanceContent();
            // Brings back the touch prompt because the next step, KeyBtnTouch3, advances on a tap
            // rather than on a tip.
            if (_btnTouch != null) _btnTouch.SetActive(true);
            var lobby = Utility.Singleton.MonoSingleton<LobbyServiceLocator>.Inst.GetService<CanvasLobby>();
            lobby?.ShowCurrentRank();
            EnterCurrentRankViewLayout();
        }

        private void OnClickTip4()
        {
            // Pressing the last tip ends the guide the same way as skip or a tap at KeyTip4End.
            Finish();
        }

        private void OnClickSkip()
        {
            Finish();
        }

        private void Finish()
        {
            // StateDone lies outside the in-progress range, so later TryRestore calls do nothing.
            Utility.Singleton.Singleton<UserEditorHandler>.Inst.SetRankingGuideStatePoint(StateDone);
            CloseAllTips();
            HideCanvas();
        }

        // ============ Fields ============

        public const int TriggerScore = 600;

        /// <summary>
        /// Step keys in flow order, consecutive so AdvanceContent can add one; each is also the
        /// localization key of that step's text.
        /// </summary>
        private const int ContentKeyStart = 8300;
        private const int KeyBtnTouch2 = 8301;
        private const int KeyTip1 = 8302;
        private const int KeyTip2 = 8303;
        private const int KeyTip3 = 8304;
        private const int KeyBtnTouch3 = 8305;
        private const int KeyTip4End = 8306;

        // RankingGuideStatePoint value written on completion.
        private const int StateDone = 0;

        private const int CanvasOrderDefault = 1001;
        private const int CanvasOrderAboveCurrentRank = 3001;

        private const float TipFramePosYDefault = -100f;
        private const float TipFramePosYCurrentRank = -900f;

        /// <summary>
        /// Padding per axis passed to FitTipSizeTo.
        /// </summary>
        private static readonly Vector2 TipFitPadding = new Vector2(24f, 24f);

        private const int TipCount = 4;
        /// <summary>
        /// Per-tip alignment data, filled once by CacheTipAlignNodes and indexed 0 to 3 like
        /// GetTipTarget.
        /// </summary>
        private readonly GameObject[] _tips = new GameObject[TipCount];
        private readonly RectTransform[] _tipBtns = new RectTransform[TipCount];
        private readonly RectTransform[] _tipFrameAnis = new RectTransform[TipCount];
        private readonly Transform[] _tipFrameSpines = new Transform[TipCount];
        private readonly Vector2[] _tipBtnBaseSizes = new Vector2[TipCount];
        private readonly Vector3[] _tipFrameSpineBaseScales = new Vector3[TipCount];
        private readonly Vector2[] _tipFrameOffsets = new Vector2[TipCount];
        private GameObject _tipBtnList;
        private GameObject _tip1;
        private GameObject _tip2;
        private GameObject _tip3;
        private GameObject _tip4;
        private GameObject _tipFrame1;
        private GameObject _tipFrame2;
        private GameObject _tipFrame3;
        private GameObject _tipFrame4;
        /// <summary>
        /// Incremented by StartTipTracking and CloseAllTips; only the loop holding the latest value
        /// keeps running.
        /// </summary>
        private int _tipTrackVersion;
        private GameObject _btnTouch;
        private GameObject _btnSkip;
        private Text _txtContent;
        private Text _txtTitle;
        private Canvas _canvas;
        private RectTransform _tipFrame;
        private GameObject _imgBgFrame;
        private bool _loadingShowing = true;
        /// <summary>
        /// Current step key; it is 0 until ShowCanvas sets ContentKeyStart.
        /// </summary>
        private int _contentKey;
        private bool _running;
        /// <summary>
        /// Set when TryRestore is deferred and consumed by the next HideLoop.
        /// </summary>
        private bool _pendingRestore;
    }
}
