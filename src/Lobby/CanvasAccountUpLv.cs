/*
 * Runs the account level-up reward map screen: it opens the map, keeps its navigation buttons in
 * step with scrolling, and sends and applies prize claims. An AccountUpLvPrizeList event stores
 * the prize info and calls Show, which waits a frame, sets the labels and calls SetData. SetData
 * turns the table rows into AccountLevelInfo entries through GetPrize, builds the map, rebuilds
 * the go-to-target anchors and positions the view. Every scroll change goes through
 * UpdateScrollButtons, which refreshes the go-to-target button and the back-to-current-progress
 * button. Claims are sent by ClaimAllClaimable under the _redeemSending guard, which the
 * PrizeRedeem and PrizeRedeemFailed replies clear. HideCanvas resets this state and releases the
 * map.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Lobby
{
    /// <summary>
    /// Handles four event types; RegisterEvent subscribes it to them and UnregisterEvent removes
    /// it.
    /// </summary>
    public class CanvasAccountUpLv : BaseUIController,
        IEventListener<AccountUpLvEvent>,
        IEventListener<BackEvent>,
        IEventListener<LobbyEvent>,
        IEventListener<AwardEvent>
    {
        private const string btnGoToTargetNameNode = "btn_GoToTarget";
        private const string ArrowUpNameNode = "img_ArrowUp";
        private const string ArrowDownNameNode = "img_ArrowDown";
        private const string BottomBarNode = "BottomBtn";
        
        /// <summary>
        /// Passed to ScrollToMapY as the viewport fraction at which a clicked anchor's centre
        /// stops.
        /// </summary>
        public const float AnchorStopViewportFraction = 0.5f;
        /// <summary>
        /// Also used as the back-to-current scroll time, and added into the delay before the anchor
        /// bounce starts.
        /// </summary>
        public const float AnchorScrollDuration = 0.35f;
        /// <summary>
        /// The bounce scales the node from 1 up to this peak and back along half a sine wave over
        /// AnchorBounceDuration.
        /// </summary>
        private const float AnchorBouncePeakScale = 1.06f;
        private const float AnchorBounceDuration = 0.24f;
        /// <summary>
        /// Extra milliseconds added after the scroll time, so the bounce waits 350 + 60 = 410 ms.
        /// </summary>
        private const int AnchorBounceSettleMs = 60;
        /// <summary>
        /// One threshold serves three checks: when the arrow may flip, when an anchor counts as
        /// off-screen, and when back-to-current becomes clickable.
        /// </summary>
        private const float VisibleRatioThreshold = 0.5f;
        /// <summary>
        /// Candidate anchor score sums in ascending order. Only those the current map has a node
        /// for are copied into _availableAnchorSums, and that copy keeps this order.
        /// </summary>
        private static readonly int[] GoToTargetAnchorSums = { 200, 1000, 2000, 3000, 5000, 7600, 10000 };

        private GameObject _btnGoToTarget;
        private Transform _bouncingNode;
        /// <summary>
        /// Generation counter for the bounce. Each new bounce or cancel increments it, and a
        /// running bounce stops as soon as its captured value no longer matches.
        /// </summary>
        private int _bounceGen;
        /// <summary>
        /// Keeps the last arrow direction. It is recomputed only while the target is less than half
        /// visible, so a mostly visible target keeps the previous direction.
        /// </summary>
        private bool _goToTargetArrowUp = true;
        private GameObject _imgArrowUp;
        private GameObject _imgArrowDown;
        
        private readonly List<int> _availableAnchorSums = new List<int>();
        /// <summary>
        /// Reused four-corner buffer for GetWorldCorners, so ResolveBottomInset allocates nothing
        /// per call.
        /// </summary>
        private readonly Vector3[] _visibilityCorners = new Vector3[4];
        /// <summary>
        /// Big-milestone levels from the latest PrizeRedeem. It is cleared when an award popup
        /// closes while the screen is shown, and on hide.
        /// </summary>
        private readonly HashSet<int> _justClaimedBigLevels = new HashSet<int>();
        
        private void InitializeGoToTarget()
        {
            // The arrow children are looked up only if the button exists. The null-conditional
            // Find leaves a missing arrow as null, and later code checks for that.
            _btnGoToTarget = Utilities.Select(RootTransformCache, transform, btnGoToTargetNameNode);
            if (_btnGoToTarget != null)
            {
                _imgArrowUp = _btnGoToTarget.transform.Find(ArrowUpNameNode)?.gameObject;
                _imgArrowDown = _btnGoToTarget.transform.Find(ArrowDownNameNode)?.gameObject;
            }

            // The button stays hidden until anchors are resolved after the first map build.
            SetGoToTargetActive(false);
        }
        
        private void InitializeGoToTargetClickEvent()
        {
            // Called from InitializeUIClickEvent, after InitializeGoToTarget has filled
            // _btnGoToTarget.
            _btnGoToTarget.AddComponent<ClickEventWithSound>().OnClickCall = OnBtnGoToTargetClick;
        }
        
        /// <summary>
        /// Runs after every map Build, because the set of anchors with a node depends on the list
        /// that was just built.
        /// </summary>
        private void RefreshGoToTargetAnchors()
        {
            _availableAnchorSums.Clear();
            for (var i = 0; i < GoToTargetAnchorSums.Length; i++)
            {
                if (_mapView.TryGetNodeY(GoToTargetAnchorSums[i], out _))
                    _availableAnchorSums.Add(GoToTargetAnchorSums[i]);
            }

            UpdateGoToTargetState();
            LogAnchorDiagnostics();
        }

        private void LogAnchorDiagnostics()
        {
        }

        /// <summary>
        /// Called from HideCanvas, so a reopened screen starts with no anchors, no bounce and a
        /// hidden button.
        /// </summary>
        private void ResetGoToTarget()
        {
            _availableAnchorSums.Clear();
            CancelAnchorBounce();
            SetGoToTargetActive(false);
        }

        private void CancelAnchorBounce()
        {
            // Incrementing makes any running PlayAnchorBounceAsync exit at its next generation
            // check. RestoreBouncingNode sets the scale back right away.
            _bounceGen++;
            RestoreBouncingNode();
        }

        /// <summary>
        /// 更新「前往目標」錨點與箭頭指向；無可用錨點時隱藏按鈕。
        /// 僅在錨點載入/重建與滾動值變動時呼叫。
        /// </summary>
        private void UpdateGoToTargetState()
        {
            // -1 means there is no prize info or no available anchor, and the button is hidden in
            // that case.
            var targetSum = ResolveGoToTargetSum();
            SetGoToTargetActive(targetSum >= 0);
            if (targetSum < 0)
                return;

            ApplyGoToTargetArrow(targetSum);
        }

        /// <summary>
        /// 目標錨點可見比例低於門檻時才改箭頭方向；箭頭實際切換時才寫入 SetActive。
        /// </summary>
        private void ApplyGoToTargetArrow(int targetSum)
        {
            // Example: an anchor range of 100..300 has centre 200. With ViewCenterY at 500 and
            // less than half the range visible, the arrow points up; a centre of 700 would point
            // it down.
            if (_mapView.TryGetNodeRange(targetSum, out var startY, out var endY) &&
                _mapView.VisibleRatio(startY, endY, ResolveBottomInset()) < VisibleRatioThreshold)
                _goToTargetArrowUp = (startY + endY) / 2f < ViewCenterY();

            // SetActive is called only when the state differs, and the two arrow images are always
            // set to opposite states.
            if (_imgArrowUp != null && _imgArrowUp.activeSelf != _goToTargetArrowUp)
                _imgArrowUp.SetActive(_goToTargetArrowUp);

            if (_imgArrowDown != null && _imgArrowDown.activeSelf == _goToTargetArrowUp)
                _imgArrowDown.SetActive(!_goToTargetArrowUp);
        }

        private void SetGoToTargetActive(bool active)
        {
            if (_btnGoToTarget != null && _btnGoToTarget.activeSelf != active)
                _btnGoToTarget.SetActive(active);
        }

        private void OnBtnGoToTargetClick()
        {
            // The target is resolved again at click time, because scrolling may have changed which
            // anchor ResolveGoToTargetSum picks.
            var targetSum = ResolveGoToTargetSum();
            if (targetSum < 0 || !_mapView.TryGetNodeRange(targetSum, out var startY, out var endY))
                return;

            _mapView.ScrollToMapY((startY + endY) / 2f, AnchorStopViewportFraction, AnchorScrollDuration, ResolveBottomInset());
            // The bounce runs alongside the scroll; it waits out the scroll before it scales the
            // node.
            PlayAnchorBounceAsync(targetSum).Forget();
        }

        private async UniTaskVoid PlayAnchorBounceAsync(int targetSum)
        {
            // Pre-incrementing takes a new generation, which makes any earlier bounce stop.
            var gen = ++_bounceGen;
            // 覆蓋 ScrollTo 的平滑時間（AnchorScrollDuration）與慣性落地。
            if (await UniTask.Delay((int)(AnchorScrollDuration * 1000) + AnchorBounceSettleMs).SuppressCancellationThrow() || this == null || gen != _bounceGen)
                return;

            // Restores a node left scaled by an earlier bounce before another node is taken.
            RestoreBouncingNode();
            // A null node result skips the bounce.
            _bouncingNode = _mapView.GetNodeRect(targetSum);
            if (_bouncingNode == null)
                return;

            var elapsed = 0f;
            while (elapsed < AnchorBounceDuration)
            {
                // Unscaled time keeps the bounce running even when Time.timeScale is 0.
                elapsed += Time.unscaledDeltaTime;
                var k = Mathf.Clamp01(elapsed / AnchorBounceDuration);
                // Example: at k = 0.25 the scale is 1 + 0.06 × sin(π/4) ≈ 1.042, at k = 0.5 it
                // peaks at 1.06, and it returns to 1 at k = 1.
                var scale = 1f + (AnchorBouncePeakScale - 1f) * Mathf.Sin(k * Mathf.PI);
                // Checked before each write, because a cancel or restore may have run during the
                // previous frame's yield.
                if (gen != _bounceGen || _bouncingNode == null)
                    return;
                _bouncingNode.localScale = new Vector3(scale, scale, 1f);
                
                // Waits one frame per step. If the yield was cancelled or the component was
                // destroyed, the scale is reset before leaving.
                if (await UniTask.Yield().SuppressCancellationThrow() || this == null)
                {
                    RestoreBouncingNode();
                    return;
                }
            }

            // Sets the scale to exactly one and clears the node, since the last sine step may
            // leave a tiny float offset.
            RestoreBouncingNode();
        }

        private void RestoreBouncingNode()
        {
            if (_bouncingNode != null)
                _bouncingNode.localScale = Vector3.one;
            _bouncingNode = null;
        }

        /// <summary>
        /// 箭頭目標：優先視野外且位於視野中心上方的第一個未完成錨點 → 否則第一個未完成錨點 → 否則最後錨點。
        /// </summary>
        private int ResolveGoToTargetSum()
        {
            // Example: anchors [200, 1000, 2000] with 200 finished. If 1000 is 70% visible it is
            // skipped but becomes the fallback, and if 2000 is off-screen below centre the result
            // is still 1000. If all anchors are finished, the last available one is returned.
            if (AccountUpLvPrizeInfo == null || _availableAnchorSums.Count == 0)
                return -1;

            // Computed once before the loop, because every ResolveBottomInset call looks up the
            // bottom bar again.
            var bottomInset = ResolveBottomInset();
            var viewCenterY = ViewCenterY();
            var fallback = -1;
            for (var i = 0; i < _availableAnchorSums.Count; i++)
            {
                var sum = _availableAnchorSums[i];
                if (IsAnchorFinished(sum))
                    continue;

                // An anchor without a node range is neither returned nor used as the fallback.
                if (!_mapView.TryGetNodeRange(sum, out var startY, out var endY))
                    continue;

                if (fallback < 0)
                    fallback = sum;

                var visibleRatio = _mapView.VisibleRatio(startY, endY, bottomInset);
                if (visibleRatio >= VisibleRatioThreshold)
                    continue;

                var center = (startY + endY) / 2f;
                if (center < viewCenterY)
                    return sum;
            }

            // The last entry is the largest available sum, because the available list keeps the
            // ascending order of GoToTargetAnchorSums.
            return fallback >= 0 ? fallback : _availableAnchorSums[_availableAnchorSums.Count - 1];
        }

        private bool IsAnchorFinished(int scoreSum)
        {
            var parse = FindParseByScoreSum(scoreSum);
            // A score sum with no table row counts as finished, so the resolver skips it.
            if (parse?.Setting == null)
                return true;

            var reached = scoreSum <= AccountUpLvPrizeInfo.MaxScore;
            // A row with PRIZE_ID 0 never counts as claimed here, so it never counts as finished.
            var claimed = parse.Setting.PRIZE_ID != 0 && IsPrizesRedeem(parse.Setting.SCORE_LV);
            return reached && claimed;
        }

        private AccountUpLvParse FindParseByScoreSum(int scoreSum)
        {
            // Linear search that returns the first row whose SCORE_SUM matches. It returns null if
            // the table list is missing or nothing matches.
            var list = Singleton<AccountUpLvTable>.Inst.AccountUpLvParses;
            if (list == null)
                return null;

            for (var i = 0; i < list.Count; i++)
            {
                var parse = list[i];
                if (parse?.Setting != null && parse.Setting.SCORE_SUM == scoreSum)
                    return parse;
            }

            return null;
        }
        
        private float ViewCenterY()
        {
            // The midpoint of the visible band, with the bottom bar's inset taken off the visible
            // height.
            return _mapView.VisibleTop + _mapView.VisibleHeight(ResolveBottomInset()) * 0.5f;
        }

        private float ResolveBottomInset()
        {
            // Returns 0 when the bottom bar or the viewport is missing, and then the full viewport
            // height counts as visible.
            var bottomBar = Utilities.Select(RootTransformCache, transform, BottomBarNode);
            if (bottomBar == null || bottomBar.transform is not RectTransform barRect)
                return 0f;

            var viewport = _mapView.ScrollRect.viewport;
            if (viewport == null)
                return 0f;

            barRect.GetWorldCorners(_visibilityCorners);
            var barTopLocal = float.MinValue;
            for (var i = 0; i < _visibilityCorners.Length; i++)
            {
                // Each bar corner is moved into the viewport's local space, and the highest local
                // Y is taken as the bar's top.
                var localY = viewport.InverseTransformPoint(_visibilityCorners[i]).y;
                if (localY > barTopLocal)
                    barTopLocal = localY;
            }

            // Example: viewport yMin -800 and height 1600, bar top at -650, giving an inset of
            // 150. A bar fully below the viewport gives 0, and a bar above it is clamped to 1600.
            return Mathf.Clamp(barTopLocal - viewport.rect.yMin, 0f, viewport.rect.height);
        }
        
        /// <summary>
        /// Set from the AccountUpLvPrizeList event. While it is null, most methods here return
        /// early.
        /// </summary>
        private AccountUpLvPrizeInfo AccountUpLvPrizeInfo { get; set; }

        /// <summary>
        /// Set by an Update event while the screen is shown. UpdateData consumes it at most once
        /// per event.
        /// </summary>
        private bool _isUpdate;

        private AccountUpLvEnableSystemType _accountUpLvEnableSystemType;
        
        //獎勵雷達
        private AccountUpLvPrizeControl accountUpLvPrizeControl;

        private UnityEngine.UI.Text txt_Level;
        private UnityEngine.UI.Text txt_ClaimAll;
        private const string txtClaimAllNameNode = "img_claim_all_txt";
        private UnityEngine.UI.Text txt_BackToCurrentProgress;
        private const string txtBackToCurrentProgressNameNode = "img_back_to_current_progress_txt";

        /// <summary>
        /// Searched by AwardID in GetLevelSprite, with LevelState values as the keys.
        /// </summary>
        [SerializeField] private AwardObject accountUpLvSprites;
        /// <summary>
        /// Searched in GetEnableSystemSprite through the AwardID mapping in
        /// _accountUpLvEnableSystemType.Types.
        /// </summary>
        [SerializeField] private AwardObject enableSystemSprites;

        private const string LocKeyClaimFailed = "979";

        private GameObject _btnAllGet;
        private GameObject _btnBackCurrentType;
        private GameObject _imgBtnOn;
        private GameObject _imgBtnOff;
        private GameObject _imgAllGetOn;
        private GameObject _imgAllGetOff;
        /// <summary>
        /// Mirrors the On/Off images, so a click on the claim-all button does nothing while the Off
        /// image is shown.
        /// </summary>
        private bool _isAllGetClickable;

        private AccountUpLvMapView _mapView;
        private AccountUpLvRewardPreview _rewardPreview;
        private const string MapScrollNameNode = "MapScroll";
        private const string RewardPreviewNameNode = "RewardPreview";

        private bool _isBackCurrentTypeClickable;
        /// <summary>
        /// Blocks a second claim request until a PrizeRedeem or PrizeRedeemFailed reply arrives.
        /// Show also clears it.
        /// </summary>
        private bool _redeemSending;
        
        /// <summary>
        /// Used both for the automatic placement after a build and for the back-to-current button.
        /// </summary>
        private const float CurrentStopViewportFraction = 0.6f;
        // 當前進度標記半高（currentY 為標記中心）。
        private const float CurrentMarkerHalfHeight = 63f;
        
        //擴展一塊區塊來允許地圖可滑動
        private GameObject _scrollDragCatcher;
        
        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.GoToLobby)
                HideCanvas();
        }

        public void OnEventTrigger(BackEvent events)
        {
            if (events.Type != BackEventType.CloseAccountUpLv)
                return;

            // A back press first closes an open reward preview, and only a press with no preview
            // open closes the screen.
            if (_rewardPreview.IsShow)
            {
                _rewardPreview.Hide();
                return;
            }

            OnClose();
        }

        public void OnEventTrigger(AwardEvent events)
        {
            if (events.Type != AwardEventType.Closed)
                return;

            if (!IsShow || _justClaimedBigLevels.Count == 0)
                return;

            // Cleared only when an award popup closes while this screen is shown and the set is
            // non-empty.
            _justClaimedBigLevels.Clear();
        }
        
        public void OnEventTrigger(AccountUpLvEvent events)
        {
            switch (events.Type)
            {
                case AccountUpLvEventType.Update:
                    if (IsShow)
                    {
                        // UpdateData rebuilds only if SelfInfo.Exp is below AccountExp.AfterExp;
                        // otherwise the flag stays set until the screen hides.
                        _isUpdate = true;
                        UpdateData();
                    }

                    break;
                case AccountUpLvEventType.PrizeRedeem:
                    _redeemSending = false;
                    if (AccountUpLvPrizeInfo?.List != null && events.AccountUpLvPrizeRedeem?.List != null)
                    {
                        // Marks every local prize whose Lv matches any redeemed level. This lets
                        // IsPrizesRedeem see the claim without a fresh prize list.
                        foreach (var prize in AccountUpLvPrizeInfo.List)
                        {
                            foreach (var reward in events.AccountUpLvPrizeRedeem.List)
                            {
                                if (prize.Lv == reward.PrizeredeemLv)
                                    prize.IsRedeem = true;
                            }
                        }

                        foreach (var reward in events.AccountUpLvPrizeRedeem.List)
                        {
                            if (AccountUpLvMapLayout.IsBigMilestone(reward.PrizeredeemLv))
                                _justClaimedBigLevels.Add(reward.PrizeredeemLv);
                        }

                        // A running bounce is cancelled before the rebuild.
                        CancelAnchorBounce();
                        if (IsShow)
                            SetData(Singleton<AccountUpLvTable>.Inst.AccountUpLvParses, false);
                    }

                    break;
                case AccountUpLvEventType.PrizeRedeemFailed:
                    _redeemSending = false;
                    // The tip is raised inside the CloneFastTip callback.
                    Singleton<BaseCreate>.Inst.CloneFastTip(() =>
                    {
                        FastTipEvent.Trigger(FastTipEventType.Tip,
                            MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyClaimFailed));
                    });
                    if (IsShow)
                        Singleton<ClientSend>.Inst.AccountUpLv("refresh");
                    break;
                case AccountUpLvEventType.RequestClaimAll:
                    // Takes the same guarded path as the button, but without the
                    // _isAllGetClickable check.
                    ClaimAllClaimable();
                    break;
                case AccountUpLvEventType.AccountUpLvPrizeList:
                    if (events.AccountUpLvPrizeInfo != null && events.AccountUpLvPrizeInfo.s == "redpoint") return;// 怕被同時觸發「開啟介面」，加上擋值
                    AccountUpLvPrizeInfo = events.AccountUpLvPrizeInfo;
                    // Opens or reloads when the screen is already shown, when the info is null, or
                    // when s is not "refresh". A "refresh" reply while hidden only stores the
                    // info.
                    if (IsShow || events.AccountUpLvPrizeInfo == null || events.AccountUpLvPrizeInfo.s != "refresh")
                    {
                        ShowCanvas();
                        Singleton<CacheData>.Inst.SetNowPosition(NowPosition.AccountUpLv);

                        Show().Forget();
                    }

                    break;
            }
        }

        public override void ShowCanvas()
        {
            // The LobbyEvent handler here acts only on GoToLobby, so this GoTo trigger does not
            // hide this canvas.
            LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.AccountUpLv);
            Singleton<CacheData>.Inst.SetNowPosition(NowPosition.AccountUpLv);
            base.ShowCanvas();
        }

        public override void HideCanvas()
        {
            base.HideCanvas();
            _isUpdate = false;
            // Clears the prize control's list, which GetPrize fills again on the next build.
            accountUpLvPrizeControl.Reset();
            _justClaimedBigLevels.Clear();
            ResetGoToTarget();
            SetBackCurrentTypeState(false);
            SetAllGetState(false);

            // Releases the map built by SetData; the next Show builds it again.
            if (_mapView != null)
                _mapView.ReleaseMap();

            if (_rewardPreview != null)
                _rewardPreview.Hide();
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();

            txt_ClaimAll = Utilities.Select(RootTransformCache, transform, txtClaimAllNameNode).GetComponent<Text>();
            txt_BackToCurrentProgress = Utilities.Select(RootTransformCache, transform, txtBackToCurrentProgressNameNode).GetComponent<Text>();

            txt_Level = Utilities.Select(RootTransformCache, transform, "txt_Level").GetComponent<Text>();

            _mapView = Utilities.Select(RootTransformCache, transform, MapScrollNameNode).GetComponent<AccountUpLvMapView>();
            // The map is initialized first, because the preview link and the drag catcher need it.
            _mapView.Initialize();
            _rewardPreview = Utilities.Select(RootTransformCache, transform, RewardPreviewNameNode).GetComponent<AccountUpLvRewardPreview>();
            _rewardPreview.Initialize();
            // Clicks on a map node's "more" control open the reward preview.
            _mapView.OnClickMore = _rewardPreview.Show;
            // Needs _mapView.ScrollRect, so it must run after the map is initialized.
            SetupFullWidthScrollDragCatcher();

            var character = Utilities.Select(RootTransformCache, transform, "img_Prize").GetComponent<Character>();
            character.Initialization();
            accountUpLvPrizeControl = character.FindModule<AccountUpLvPrizeControl>();

            _btnAllGet = Utilities.Select(RootTransformCache, transform, "btn_AllGet");
            _btnBackCurrentType = Utilities.Select(RootTransformCache, transform, "btn_BackCurrentType");
            _imgBtnOn = Utilities.Select(RootTransformCache, transform, "img_btnOn");
            _imgBtnOff = Utilities.Select(RootTransformCache, transform, "img_btnOff");
            _imgAllGetOn = Utilities.Select(RootTransformCache, transform, "img_AllGetOn");
            _imgAllGetOff = Utilities.Select(RootTransformCache, transform, "img_AllGetOff");
            
            // Runs last; the arrow lookups need the button found through RootTransformCache.
            InitializeGoToTarget();
        }

        protected override void InitializeUIClickEvent()
        {
            // Click wiring uses the fields that InitializeUI filled, so InitializeUI has to run
            // first.
            base.InitializeUIClickEvent();
            var btn = Utilities.Select(RootTransformCache, transform, "btn_CloseView");
            btn.AddComponent<ClickEventWithSound>().OnClickCall = OnClose;

            _btnAllGet.AddComponent<ClickEventWithSound>().OnClickCall = OnBtnAllGetClick;
            _btnBackCurrentType.AddComponent<ClickEventWithSound>().OnClickCall = OnBtnBackCurrentTypeClick;
            InitializeGoToTargetClickEvent();
            // Each scroll value change calls UpdateScrollButtons.
            _mapView.AddScrollListener(OnScrollValueChanged);

            SetBackCurrentTypeState(false);
            SetAllGetState(false);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            _accountUpLvEnableSystemType = new AccountUpLvEnableSystemType();
            // Hiding right after data setup puts every button and flag into its closed state.
            HideCanvas();
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<BackEvent>(this);
            EventMGR.Subscribe<AccountUpLvEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<AwardEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<BackEvent>(this);
            EventMGR.UnSubscribe<AccountUpLvEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<AwardEvent>(this);
        }

        private void OnClose()
        {
            // Switching back to the lobby is announced and recorded before the canvas hides.
            LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Lobby);
            Singleton<CacheData>.Inst.SetNowPosition(NowPosition.Lobby);
            HideCanvas();
        }

        /// <summary>
        /// 建立與視窗等寬的透明攔截層，放在 SafeAreaRoot 最底層，不擋按鈕點擊。
        /// 掛上 <see cref="NestedScrollDragForwarder"/> 把拖曳轉給地圖捲動。
        /// </summary>
        private void SetupFullWidthScrollDragCatcher()
        {
            // Guard so repeated calls create only one catcher, and nothing is created without a
            // map ScrollRect or SafeAreaRoot.
            if (_scrollDragCatcher != null)
                return;

            if (_mapView == null || _mapView.ScrollRect == null)
                return;

            var safeAreaRoot = Utilities.Select(RootTransformCache, transform, "SafeAreaRoot");
            if (safeAreaRoot == null)
                return;

            _scrollDragCatcher = new GameObject("ScrollDragCatcher",
                typeof(RectTransform), typeof(Image), typeof(NestedScrollDragForwarder));

            var rect = _scrollDragCatcher.GetComponent<RectTransform>();
            rect.SetParent(safeAreaRoot.transform, false);
            // As the first sibling it is drawn first, so siblings drawn later on top receive
            // raycasts before it.
            rect.SetAsFirstSibling();
            // Anchors and offsets stretch it over the whole SafeAreaRoot.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            rect.localScale = Vector3.one;

            var image = _scrollDragCatcher.GetComponent<Image>();
            // Fully transparent, while raycastTarget stays on so drags still reach the forwarder.
            image.color = new Color(0f, 0f, 0f, 0f);
            image.raycastTarget = true;

            _scrollDragCatcher.GetComponent<NestedScrollDragForwarder>()
                .SetParentScroll(_mapView.ScrollRect);
        }

        private void SetData(List<AccountUpLvParse> accountUpLvParses = null, bool isAuto = true)
        {
            // A null argument falls back to the table singleton's list.
            if (accountUpLvParses == null)
                accountUpLvParses = Singleton<AccountUpLvTable>.Inst?.AccountUpLvParses;

            if (AccountUpLvPrizeInfo?.List == null || accountUpLvParses == null)
                return;

            List<AccountLevelInfo> list = new List<AccountLevelInfo>();
            // Resets the prize control before any row is read, because GetPrize adds every reached
            // prize to its list again.
            accountUpLvPrizeControl.Reset();
            if (AccountUpLvPrizeInfo.List.Count == 0)
                return;
            // Counts only rows that were added, so Index runs 0..n-1 in table order. The Count
            // argument passed to GetPrize is always 1.
            var count = 0;
            foreach (var table in accountUpLvParses)
            {
                if (table?.Setting == null)
                    continue;

                var lv = table.Setting.SCORE_LV;
                var info = GetPrize(table.Setting.PRIZE_ID, table.Setting.SCORE_SUM,
                    lv, 1,
                    count, table.Setting.ENABLE_SYSTEM);
                if (info == null)
                    continue;

                info.IsBigMilestone = AccountUpLvMapLayout.IsBigMilestone(lv);
                list.Add(info);
                count++;
            }

            if (list.Count == 0)
                return;

            // Reverses the table order for the map. Example: rows lv1, lv2, lv3 with Index 0, 1, 2
            // are passed as lv3, lv2, lv1.
            list.Reverse();

            _mapView.Build(list, AccountUpLvPrizeInfo.MaxScore);
            
            // Anchors are rebuilt after Build, since they need the new node positions.
            RefreshGoToTargetAnchors();

            if (isAuto)
            {
                //讓當前進度落在視窗高 60% 處
                _mapView.ScrollToMapY(_mapView.CurrentY, CurrentStopViewportFraction, 0f, ResolveBottomInset());
                // The view is placed without animation, then the buttons are rechecked two frames
                // later, after the map has settled.
                InitScrollButtonStateAsync().Forget();
            }
            else
            {
                UpdateScrollButtons();
            }

            // Streaming starts only after the scroll position is set.
            _mapView.StartStreaming();
            accountUpLvPrizeControl.Refresh();
            // Claim-all is enabled only if CollectClaimableLvs finds at least one level.
            ApplyAllGetState();
        }

        private async UniTaskVoid Show()
        {
            // Clears a request guard that a lost reply could otherwise leave set.
            _redeemSending = false;

            try
            {
                if (Singleton<CacheData>.Inst.SelfInfo == null || AccountUpLvPrizeInfo == null)
                    return;

                txt_Level.text = $"{AccountUpLvPrizeInfo.MaxScore}";
                
                // Waits one frame and stops if the canvas was hidden or destroyed in between.
                await UniTask.DelayFrame(1);
                if (this == null || !IsShow)
                    return;
                
                txt_ClaimAll.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("122");  //領全部
                txt_BackToCurrentProgress.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8266");  // 回到當前進度
                // Uses font size 40 when CurrentImageSuffix is "_en", and 43 otherwise.
                txt_BackToCurrentProgress.fontSize = MonoSingleton<LocalizationMGR>.Inst.CurrentImageSuffix == "_en" ? 40 : 43;
                
                SetData(Singleton<AccountUpLvTable>.Inst.AccountUpLvParses);
                
                // Waits three frames before the finally block ends the waiting indicator.
                await UniTask.DelayFrame(3);
            }
            finally
            {
                // Runs on every exit, including the early returns, so the waiting state is always
                // ended.
                WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
            }
        }

        private void UpdateData()
        {
            if (Singleton<CacheData>.Inst.SelfInfo != null && Singleton<CacheData>.Inst.AccountExp != null && Singleton<CacheData>.Inst.SelfInfo.Exp < Singleton<CacheData>.Inst.AccountExp.AfterExp && _isUpdate)
            {
                _isUpdate = false;
                SetData(Singleton<AccountUpLvTable>.Inst.AccountUpLvParses);
                // Asks for fresh self info after the rebuild.
                Singleton<ClientSend>.Inst.SelfInfo();
            }
        }

        /// <summary>
        /// Example with MaxScore 1500: sum 1000 unredeemed gives IsReward and Prize state, sum 1000
        /// redeemed gives ClaimedPrize, and both are added to the prize control. Sum 2000 gives
        /// UnPrize.
        /// </summary>
        private AccountLevelInfo GetPrize(int prizeID, int sum, int lv, int count, int index, List<string> enableSystems)
        {
            var data = BaseAccountLevelInfo(lv, sum);
            data.CurScore = AccountUpLvPrizeInfo.MaxScore;
            data.Count = count;
            data.Index = index;
            data.System = BuildSystemList(enableSystems);
            data.EnableSystem = enableSystems;

            // A row without a prize keeps LevelState 0 and gets no level sprite or reward data.
            if (prizeID == 0)
            {
                data.IsNoRewardMilestone = true;
                return data;
            }

            data.LevelState = AccountUpLvType.Prize;
            if (sum <= AccountUpLvPrizeInfo.MaxScore)
            {
                if (!IsPrizesRedeem(lv))
                {
                    //沒領取
                    data.IsReward = true;
                }
                else
                {
                    //已領取
                    data.LevelState = AccountUpLvType.ClaimedPrize;
                }

                accountUpLvPrizeControl.AccountLevelInfos.Add(data);
            }
            else
            {
                //什麼都還沒做
                data.LevelState = AccountUpLvType.UnPrize;
            }

            data.LevelSprite = GetLevelSprite(data.LevelState);

            // Title, tip, reward sprite and prize settings are filled only if PrizeTable has a row
            // for this ID.
            var prizeInfo = Singleton<PrizeTable>.Inst.FindDataByID(prizeID);
            if (prizeInfo != null)
            {
                data.Reward = AccountUpLvEnableSystemType.Prize;
                data.Title = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(prizeInfo.NAME_ID.ToString());
                data.Tip = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(prizeInfo.TIP.ToString());
                data.RewardSprite = GetEnableSystemSprite(data.Reward);
                data.PrizeSettings = prizeInfo.PRIZE_SETTING;
            }

            return data;
        }

        /// <summary>
        /// Returns a new list that drops null and whitespace entries. A null input gives an empty
        /// list.
        /// </summary>
        private List<string> BuildSystemList(List<string> enableSystems)
        {
            var systems = new List<string>();
            if (enableSystems == null)
                return systems;

            foreach (var system in enableSystems)
            {
                if (!string.IsNullOrWhiteSpace(system))
                    systems.Add(system);
            }

            return systems;
        }

        /// <summary>
        /// Every entry starts locked and without a reward; GetPrize sets the state afterwards.
        /// </summary>
        private AccountLevelInfo BaseAccountLevelInfo(int lv, int sum)
        {
            return new AccountLevelInfo()
            {
                Level = lv,
                SumStr = sum,
                IsLocked = true,
                IsReward = false,
                Reward = "",
                LevelState = 0,
            };
        }
        
        /// <summary>
        /// 阻絕多宣告並讀取id相關Sprite
        /// </summary>
        private Sprite GetLevelSprite(int id)
        {
            Sprite sprite = null;
            foreach (var info in accountUpLvSprites.m_Data)
            {
                if (id == info.AwardID)
                {
                    sprite = info.ICON;
                    return sprite;
                }
            }

            return sprite;
        }

        //阻絕多宣告並讀取類型的Sprite
        private Sprite GetEnableSystemSprite(string type)
        {
            Sprite sprite = null;
            foreach (var data in enableSystemSprites.m_Data)
            {
                if (_accountUpLvEnableSystemType.Types.ContainsKey(type) &&
                    _accountUpLvEnableSystemType.Types[type] == data.AwardID)
                {
                    sprite = data.ICON;
                    return sprite;
                }
            }

            return sprite;
        }

        /// <summary>
        /// Uses the first entry with this level. A level missing from the prize list counts as not
        /// redeemed.
        /// </summary>
        private bool IsPrizesRedeem(int lv)
        {
            foreach (var prizeInfo in AccountUpLvPrizeInfo.List)
            {
                if (prizeInfo.Lv == lv)
                    return prizeInfo.IsRedeem;
            }

            return false;
        }

        /// <summary>
        /// Returns null when no map view exists.
        /// </summary>
        public RectTransform GetScoreNodeRect(int scoreSum)
        {
            return _mapView != null ? _mapView.GetNodeRect(scoreSum) : null;
        }

        /// <summary>
        /// 開局定位用：等地圖定位後再算一次按鈕狀態。
        /// </summary>
        private async UniTaskVoid InitScrollButtonStateAsync()
        {
            // The two-frame wait lets the instant ScrollToMapY take effect before visibility is
            // measured.
            await UniTask.DelayFrame(2);
            if (this == null || !IsShow)
                return;

            UpdateScrollButtons();
        }

        //滾動值變動時更新按鈕狀態
        private void OnScrollValueChanged(Vector2 pos)
        {
            UpdateScrollButtons();
        }
        
        //目前進度按鈕計算器
        private void UpdateScrollButtons()
        {
            UpdateGoToTargetState();

            // Example: CurrentY 1000 checks the marker band 937..1063. The button becomes
            // clickable once less than half of that band is visible.
            var currentY = _mapView.CurrentY;
            var visibleRatio = _mapView.VisibleRatio(
                currentY - CurrentMarkerHalfHeight,
                currentY + CurrentMarkerHalfHeight,
                ResolveBottomInset());
            SetBackCurrentTypeState(visibleRatio < VisibleRatioThreshold);
        }
        
        //回到目前進度點按鈕設定
        private void SetBackCurrentTypeState(bool isClickable)
        {
            // Stores the flag and sets the On and Off images to opposite states, calling SetActive
            // only when a state changes.
            _isBackCurrentTypeClickable = isClickable;
            if (_imgBtnOn != null && _imgBtnOn.activeSelf != isClickable)
                _imgBtnOn.SetActive(isClickable);

            if (_imgBtnOff != null && _imgBtnOff.activeSelf != !isClickable)
                _imgBtnOff.SetActive(!isClickable);
        }

        //領全部按鈕設定
        private void SetAllGetState(bool isClickable)
        {
            // Works like SetBackCurrentTypeState, for the claim-all On and Off images.
            _isAllGetClickable = isClickable;
            if (_imgAllGetOn != null && _imgAllGetOn.activeSelf != isClickable)
                _imgAllGetOn.SetActive(isClickable);

            if (_imgAllGetOff != null && _imgAllGetOff.activeSelf != !isClickable)
                _imgAllGetOff.SetActive(!isClickable);
        }

        private void ApplyAllGetState()
        {
            var canAllGet = AccountUpLvPrizeInfo != null && CollectClaimableLvs().Count > 0;
            SetAllGetState(canAllGet);
        }

        private void OnBtnAllGetClick()
        {
            if (!_isAllGetClickable)
                return;

            ClaimAllClaimable();
        }

        private void ClaimAllClaimable()
        {
            // Order of guards: an in-flight request, then missing info, then nothing to claim. The
            // flag is set only when a request is actually sent.
            if (_redeemSending)
                return;

            if (AccountUpLvPrizeInfo == null)
                return;

            var lvs = CollectClaimableLvs();
            if (lvs.Count == 0)
                return;

            _redeemSending = true;
            // Sends every claimable level in table order in one request.
            Singleton<ClientSend>.Inst.AccountUpLvPrizeRedeem("key", lvs);
        }

        private void OnBtnBackCurrentTypeClick()
        {
            if (!_isBackCurrentTypeClickable)
                return;

            // 點下「回到當前進度」時一併中斷錨點的彈跳動畫。
            CancelAnchorBounce();
            _mapView.ScrollToMapY(_mapView.CurrentY, CurrentStopViewportFraction, AnchorScrollDuration, ResolveBottomInset());
        }

        /// <summary>
        /// Matches GetPrize's IsReward rule: the row has a prize, the sum has been reached and the
        /// level is unredeemed. Rows without settings are skipped.
        /// </summary>
        private List<int> CollectClaimableLvs()
        {
            var lvs = new List<int>();
            var parses = Singleton<AccountUpLvTable>.Inst.AccountUpLvParses;
            if (parses == null)
                return lvs;

            for (var i = 0; i < parses.Count; i++)
            {
                var parse = parses[i];
                if (parse?.Setting == null)
                    continue;

                if (parse.Setting.PRIZE_ID == 0)
                    continue;

                if (parse.Setting.SCORE_SUM > AccountUpLvPrizeInfo.MaxScore)
                    continue;

                if (IsPrizesRedeem(parse.Setting.SCORE_LV))
                    continue;

                lvs.Add(parse.Setting.SCORE_LV);
            }

            return lvs;
        }
    }
}
