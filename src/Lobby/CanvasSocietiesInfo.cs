/*
 * Drives the club home screen. It finds its HUD, scene-entry and menu nodes once and fills them
 * from a SocietiesMyInfo snapshot. Clicks go to sub-pages cloned through LobbyCreate, and each
 * page gets the snapshot held at click time. Opening shows the view at once when the player is
 * already in the club room with a cached snapshot; otherwise it raises a waiting layer, requests
 * data, and lets SetMyInfo finish the open through ShowView. Most subscribed events only rerun
 * RefreshRedPoints against the stored snapshot, while BackEvent closes one open layer per press.
 * The static IsOpened and IsWaitingOpen flags expose state to other classes, and _openRequestID
 * retires stale open timeouts.
 */
using System;
using System.Collections.Generic;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace Lobby
{
    /// <summary>
    /// 社團資訊首頁：接收 MyInfo / MemberList / SetApply，並開啟各子頁面。
    /// </summary>
    public class CanvasSocietiesInfo : BaseUIController,
        IEventListener<SocietiesEvent>,
        IEventListener<LobbyEvent>,
        IEventListener<BackEvent>,
        IEventListener<WalletEvent>,
        IEventListener<RedPointEvent>,
        IEventListener<SocietiesNewsEvent>,
        IEventListener<SocietiesBossEvent>,
        IEventListener<SocietiesReviewEvent>,
        IEventListener<SocietiesShopEvent>,
        IEventListener<SocietiesRaceGroupEvent>
    {
        /// <summary>入口按鈕順序。</summary>
        private enum SocietiesScene
        {
            /// <summary>
            /// Values are used as indexes into SceneKeys, SceneLocKeys, SceneNames, _sceneLabels
            /// and _sceneRedPoints, so this order must match theirs. InitializeUIClickEvent and
            /// RefreshRedPoints cast a loop index back to this enum and rely on that match.
            /// </summary>
            Boss,
            RaceGroup,
            Shop,
            Exchange,
            News,
            Dispatch
        }

        /// <summary>經費／排名／評鑑值／訓練值標籤。</summary>
        private const string LocKeyFundsLabel = "31307";
        private const string LocKeyRankLabel = "745";
        private const string LocKeyReviewLabel = "31601";
        private const string LocKeyTrainingLabel = "31309";
        /// <summary>社團成員按鈕標籤。</summary>
        private const string LocKeyMemberLabel = "31363";
        /// <summary>管理按鈕展開後的名稱。</summary>
        private const string LocKeyMenuName = "31364";
        /// <summary>標籤文字放不下自動縮小的下限字級。</summary>
        private const int MinFitFontSize = 20;

        /// <summary>右側選單標籤可縮放的字級範圍。</summary>
        private const int MenuLabelMaxSize = 34;
        /// <summary>
        /// Together with MenuLabelMaxSize this gives every menu label a fixed 22 to 34 range,
        /// applied in ApplyStaticTexts before the list goes to FitOneLineSameSize.
        /// </summary>
        private const int MenuLabelMinSize = 22;

        /// <summary>經費標籤旁的說明。</summary>
        private const string LocKeyFundsTip = "501";
        /// <summary>
        /// Shown in the weekly review chip when SocietiesCache.Review or its This entry is null.
        /// </summary>
        private const string ReviewEmptyText = "-";

        /// <summary>等待第一筆社團資料的逾時（毫秒）。</summary>
        private const int OpenTimeoutMs = 16000;

        /// <summary>仍未進入社團房間時重試進入前的等待（毫秒）。</summary>
        private const int EnterRetryDelayMs = 3000;

        /// <summary>
        /// Added past the race open flip time in WaitRaceDotFlipAsync, so the red point refresh
        /// runs after the flip rather than right on it. Example: a flip 5000 ms ahead gives a 6000
        /// ms delay.
        /// </summary>
        private const int RaceDotFlipSlackMs = 1000;

        /// <summary>
        /// Node name parts, one per scene entry: entry i binds btn_&lt;key&gt; and reads
        /// txt_&lt;key&gt;Name and img_&lt;key&gt;RedPoint. For example, Boss gives btn_Boss,
        /// txt_BossName and img_BossRedPoint.
        /// </summary>
        private static readonly string[] SceneKeys =
        {
            nameof(SocietiesScene.Boss),
            nameof(SocietiesScene.RaceGroup),
            nameof(SocietiesScene.Shop),
            nameof(SocietiesScene.Exchange),
            nameof(SocietiesScene.News),
            nameof(SocietiesScene.Dispatch)
        };

        /// <summary>各場景標籤的本地化 key。</summary>
        private static readonly string[] SceneLocKeys =
        {
            "709", "30051", "702", "685", "743", "30050"
        };

        /// <summary>
        /// Fallback labels that Localized returns when a key's lookup is null or empty; they use
        /// the same index order as SceneLocKeys.
        /// </summary>
        private static readonly string[] SceneNames =
        {
            "社團討伐", "社團競速", "社團商店", "交換", "社團快訊", "派遣"
        };

        /// <summary>
        /// Menu items are indexed like MenuKeys, MenuLocKeys, MenuNames, _menuLabels and
        /// _menuRedPoints. The Level item's nodes use the key Ranking, so it binds btn_MenuRanking
        /// and reads txt_MenuRankingName.
        /// </summary>
        private enum SocietiesMenu { Level, Plan, Review, ClubInfo }
        private static readonly string[] MenuKeys =
        {
            "Ranking", nameof(SocietiesMenu.Plan), nameof(SocietiesMenu.Review), nameof(SocietiesMenu.ClubInfo)
        };
        private static readonly string[] MenuLocKeys =
        {
            "658", "30048", "30047", "30046"
        };
        /// <summary>
        /// Fallback menu names, used like SceneNames when a MenuLocKeys lookup yields nothing.
        /// </summary>
        private static readonly string[] MenuNames =
        {
            "社團等級", "計畫", "評鑑", "公告牆"
        };

        /// <summary>頁面是否開啟中。</summary>
        public static bool IsOpened { get; private set; }

        /// <summary>開啟後是否仍在等待第一筆資料。</summary>
        public static bool IsWaitingOpen { get; private set; }
        /// <summary>
        /// Instance alias for the static IsWaitingOpen, so every write here is visible to other
        /// classes through CanvasSocietiesInfo.IsWaitingOpen.
        /// </summary>
        private bool _waitingFirstSnapshot
        {
            get { return IsWaitingOpen; }
            set { IsWaitingOpen = value; }
        }

        /// <summary>
        /// Latest snapshot passed to SetMyInfo; it stays null until the first one arrives.
        /// CloseInfo clears it when the player has no club (MyClubID 0 or less), and every click
        /// handler that opens a page returns early while it is null.
        /// </summary>
        private SocietiesMyInfo _info;
        /// <summary>
        /// Incremented by each waiting open and by AbortWaitingOpen. WaitFirstSnapshotAsync
        /// compares its captured copy against this value and ignores a timeout that is no longer
        /// current.
        /// </summary>
        private int _openRequestID;
        /// <summary>
        /// Flip time that the running WaitRaceDotFlipAsync is waiting for; 0 means no wait.
        /// Comparing against it stops repeated refreshes from starting duplicate waits for the same
        /// time.
        /// </summary>
        private long _raceDotFlipAt;

        /// <summary>
        /// Bound to the flag image and text in CacheHudNodes, then given the badge index in
        /// ApplyHud.
        /// </summary>
        private readonly SocietiesFlagImage _flag = new SocietiesFlagImage();

        /// <summary>右側選單標籤，依 MenuKeys 順序；場景標籤另存 _sceneLabels。</summary>
        private readonly List<Text> _menuLabels = new List<Text>();

        /// <summary>右側縮展選單的紅點，依 MenuKeys 順序。</summary>
        private readonly List<GameObject> _menuRedPoints = new List<GameObject>();
        private readonly List<Text> _sceneLabels = new List<Text>();
        private readonly List<GameObject> _sceneRedPoints = new List<GameObject>();

        /// <summary>編輯旗幟按鈕只有社長看得到。</summary>
        private GameObject _btnFlagEdit;

        /// <summary>
        /// Member display under the SceneMembers node. It is restarted whenever the view shows or
        /// member or info data changes, and stopped on hide, close, kick-out and destroy.
        /// </summary>
        private SocietiesSceneMembers _sceneMembers;

        private const float LockedAlpha = 0.55f;
        private const float NormalAlpha = 1f;

        /// <summary>
        /// Passed as the second argument of the ClubMedal item query in the ClubMedal property.
        /// </summary>
        private const string MedalTargetID = "0";
        /// <summary>
        /// Tip key that OnClickScene shows for an entry value it has no case for.
        /// </summary>
        private const string LocKeyProcessing = "771";

        /// <summary>右側選單箭頭展開時的 z 角度。</summary>
        private const float MenuArrowOpenAngle = 180f;
        private Text _txtClubName;
        private Text _txtLevel;
        private Image _imgExpValue;
        private Text _txtExp;
        private Text _txtMemberCount;
        private Text _txtFunds;
        private Text _txtTraining;
        private Text _txtCosCurrency;
        private RectTransform _rectFundsChip;
        private GameObject _memberRedPoint;
        private GameObject _menuPanel;
        private GameObject _menuMask;
        private Image _imgMenuArrow;
        private GameObject _menuRedPoint;

        /// <summary>
        /// Handles the club's own event stream: open, close and new data. SocietiesEvent types not
        /// listed here are ignored by this view.
        /// </summary>
        public void OnEventTrigger(SocietiesEvent events)
        {
            switch (events.Type)
            {
                case SocietiesEventType.OpenInfo:
                    CacheData.Inst.SetNowPosition(NowPosition.Lobby);
                    OpenInfoView();
                    break;
                case SocietiesEventType.CloseInfo:
                    // Drops the snapshot once the player has no club, so a later open cannot show
                    // the previous club's data.
                    if (SocietiesDefine.MyClubID <= 0)
                    {
                        _info = null;
                    }

                    // While hidden, for example still waiting for the first snapshot, there is no
                    // view to close. The pending wait layer, the member display and any queued
                    // return targets are still cleared, so nothing reopens on a later snapshot.
                    if (!IsShow)
                    {
                        AbortWaitingOpen();
                        _sceneMembers?.Stop();
                        ClearReturnFlags();
                        break;
                    }

                    CloseView(true);
                    break;
                case SocietiesEventType.SetMyInfo:
                    SetMyInfo(events.MyInfo);
                    break;
                // Application list changes reach the member red point, which reads
                // SocietiesCache.HasPendingApply, so recomputing red points against the current
                // snapshot is enough.
                case SocietiesEventType.SetApplyList:
                    if (_info != null)
                    {
                        RefreshRedPoints(_info);
                    }

                    break;
                // Restarts the member display only while visible; a hidden view restarts it in
                // ShowCanvas instead.
                case SocietiesEventType.SetMemberList:
                    if (IsShow)
                    {
                        _sceneMembers?.Restart();
                    }

                    break;
            }
        }

        /// <summary>
        /// Like the wallet, news, boss, shop and race group handlers below, this only recomputes
        /// red points against the stored snapshot, and does nothing before the first SetMyInfo.
        /// </summary>
        public void OnEventTrigger(RedPointEvent events)
        {
            if (events.Type == RedPointEventType.Club_RedPoint && _info != null)
            {
                RefreshRedPoints(_info);
            }
        }

        /// <summary>
        /// Any wallet event recomputes every dot. The Shop dot is the one that reads an item count,
        /// through ClubMedal.
        /// </summary>
        public void OnEventTrigger(WalletEvent events)
        {
            if (_info != null)
            {
                RefreshRedPoints(_info);
            }
        }

        /// <summary>
        /// Updates only the review chip text. This works even without a snapshot, because
        /// RefreshReviewScore reads SocietiesCache.Review directly.
        /// </summary>
        public void OnEventTrigger(SocietiesReviewEvent events)
        {
            if (events.Type == SocietiesReviewEventType.SetReview)
            {
                RefreshReviewScore();
            }
        }

        public void OnEventTrigger(SocietiesRaceGroupEvent events)
        {
            if (events.Type == SocietiesRaceGroupEventType.SetGroupInfo && _info != null)
            {
                RefreshRedPoints(_info);
            }
        }

        public void OnEventTrigger(SocietiesShopEvent events)
        {
            switch (events.Type)
            {
                case SocietiesShopEventType.OpenShop:
                case SocietiesShopEventType.SetShopList:
                    if (_info != null)
                    {
                        RefreshRedPoints(_info);
                    }

                    break;
            }
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            switch (events.Type)
            {
                // Hides directly instead of calling CloseView, so sub-pages get no close events,
                // return flags stay set and no GoTo Lobby is raised.
                case LobbyEventType.KickOut:
                    {
                        AbortWaitingOpen();
                        _sceneMembers?.Stop();
                        HideCanvas();
                        break;
                    }

                // Going anywhere else closes this view without returning to the lobby. League must
                // be excluded because ShowView itself raises GoTo League, and without the
                // exclusion every open would close itself at once. None and
                // ClubRaceGroupFightMatch also keep the view open.
                case LobbyEventType.GoTo:
                    if (IsShow && events.LobbyTarget != LobbyTarget.None
                        && events.LobbyTarget != LobbyTarget.League
                        && events.LobbyTarget != LobbyTarget.ClubRaceGroupFightMatch)
                    {
                        CloseView(false);
                    }

                    break;
            }
        }

        public void OnEventTrigger(SocietiesNewsEvent events)
        {
            switch (events.Type)
            {
                case SocietiesNewsEventType.ReceiveChat:
                case SocietiesNewsEventType.MergeReportList:
                case SocietiesNewsEventType.OpenExchange:
                    if (_info != null)
                    {
                        RefreshRedPoints(_info);
                    }

                    break;
            }
        }

        public void OnEventTrigger(SocietiesBossEvent events)
        {
            switch (events.Type)
            {
                case SocietiesBossEventType.SetDailyInfo:
                case SocietiesBossEventType.SetWeekInfo:
                    if (_info != null)
                    {
                        RefreshRedPoints(_info);
                    }
                    break;
            }
        }

        /// <summary>
        /// Only CloseLeague back presses are handled, and only while shown. Each press closes at
        /// most one layer, checked in this fixed order, so child pages such as the race group rule,
        /// track detail, round, prize and season pages come before CanvasSocietiesRaceGroup itself.
        /// Only when none of them is open does the view close and return to the lobby.
        /// </summary>
        public void OnEventTrigger(BackEvent events)
        {
            if (events.Type != BackEventType.CloseLeague)
            {
                return;
            }

            if (!IsShow)
            {
                return;
            }

            if (CanvasSocietiesTip.IsOpened)
            {
                SocietiesTipEvent.Trigger(SocietiesTipEventType.HideTip);
            }
            else if (CanvasSocietiesNews.IsOpened)
            {
                return;
            }
            else if (IsMenuOpened)
            {
                ToggleMenu(false);
            }
            else if (CanvasSocietiesTrainInfo.IsOpened)
            {
                SocietiesTrainInfoEvent.Trigger(SocietiesTrainInfoEventType.CloseTrainInfo);
            }
            else if (CanvasClubRaceGroupPace.IsOpened)
            {
                CanvasClubRaceGroupPace.Cancel();
            }
            else if (CanvasSocietiesRaceGroupRule.IsOpened)
            {
                SocietiesRaceGroupEvent.Trigger(SocietiesRaceGroupEventType.CloseRule);
            }
            else if (CanvasSocietiesRaceGroupTrackDetail.IsOpened)
            {
                SocietiesRaceGroupSeasonEvent.Trigger(SocietiesRaceGroupSeasonEventType.CloseTrackDetail);
            }
            else if (CanvasSocietiesRaceGroupRound.IsOpened)
            {
                SocietiesRaceGroupSeasonEvent.Trigger(SocietiesRaceGroupSeasonEventType.CloseRound);
            }
            else if (CanvasSocietiesRaceGroupPrize.IsOpened)
            {
                SocietiesRaceGroupSeasonEvent.Trigger(SocietiesRaceGroupSeasonEventType.ClosePrize);
            }
            else if (CanvasSocietiesRaceGroupSeason.IsOpened)
            {
                SocietiesRaceGroupSeasonEvent.Trigger(SocietiesRaceGroupSeasonEventType.CloseSeason);
            }
            else if (CanvasSocietiesBossRule.IsOpened)
            {
                SocietiesBossRuleEvent.Trigger(SocietiesBossRuleEventType.CloseRule);
            }
            else if (CanvasSocietiesDailyBossRule.IsOpened)
            {
                SocietiesDailyBossRuleEvent.Trigger(SocietiesDailyBossRuleEventType.CloseRule);
            }
            else if (CanvasSocietiesWeekBossRank.IsOpened)
            {
                SocietiesWeekBossRankEvent.Trigger(SocietiesWeekBossRankEventType.CloseWeekBossRank);
            }
            else if (CanvasSocietiesBossChallenge.IsOpened)
            {
                SocietiesBossChallengeEvent.Trigger(SocietiesBossChallengeEventType.CloseChallenge);
            }
            else if (CanvasSocietiesMilestone.IsOpened)
            {
                SocietiesMilestoneEvent.Trigger(SocietiesMilestoneEventType.CloseMilestone);
            }
            else if (CanvasSocietiesTextEdit.IsOpened)
            {
                SocietiesEvent.Trigger(SocietiesEventType.CloseTextEdit);
            }
            else if (CanvasSocietiesMemberModal.IsOpened)
            {
                SocietiesEvent.Trigger(SocietiesEventType.CloseReview);
            }
            else if (CanvasSocietiesAppoint.IsOpened)
            {
                SocietiesEvent.Trigger(SocietiesEventType.CloseAppoint);
            }
            else if (CanvasSocietiesBadge.IsOpened)
            {
                SocietiesEvent.Trigger(SocietiesEventType.CloseBadge);
            }
            else if (CanvasSocietiesManage.IsOpened)
            {
                SocietiesEvent.Trigger(SocietiesEventType.CloseManage);
            }
            else if (CanvasSocietiesRewardPreview.IsOpened)
            {
                CanvasSocietiesRewardPreview.CloseIfOpened();
            }
            else if (CanvasSocietiesRank.IsOpened)
            {
                SocietiesEvent.Trigger(SocietiesEventType.CloseRank);
            }
            else if (CanvasSocietiesDispatch.IsOpened)
            {
                SocietiesDispatchEvent.Trigger(SocietiesDispatchEventType.CloseDispatch);
            }
            else if (CanvasSocietiesReview.IsOpened)
            {
                SocietiesReviewEvent.Trigger(SocietiesReviewEventType.CloseReview);
            }
            else if (CanvasSocietiesPlan.IsOpened)
            {
                SocietiesBuildEvent.Trigger(SocietiesBuildEventType.BackPlan);
            }
            else if (CanvasSocietiesExchange.IsOpened)
            {
                return;
            }
            else if (CanvasSocietiesShop.IsOpened && !CanvasSocietiesShop.IsExchangeOpened
                && CanvasSocietiesShop.IsSkinAcquireReturnPending)
            {
                CanvasSocietiesShop.CloseClubForSkinAcquireReturn();
            }
            else if (CanvasSocietiesShop.IsOpened)
            {
                SocietiesShopEvent.Trigger(CanvasSocietiesShop.IsExchangeOpened ? SocietiesShopEventType.CloseExchange : SocietiesShopEventType.CloseShop);
            }
            else if (CanvasSocietiesWeekBoss.IsOpened)
            {
                SocietiesBossEvent.Trigger(SocietiesBossEventType.CloseWeekBoss);
            }
            else if (CanvasSocietiesDailyBoss.IsOpened)
            {
                SocietiesBossEvent.Trigger(SocietiesBossEventType.CloseDailyBoss);
            }
            else if (CanvasSocietiesMember.IsOpened)
            {
                SocietiesEvent.Trigger(SocietiesEventType.CloseMember);
            }
            else if (CanvasSocietiesClubInfo.IsOpened)
            {
                SocietiesEvent.Trigger(SocietiesEventType.CloseClubInfo);
            }
            else if (CanvasSocietiesLevel.IsOpened)
            {
                SocietiesEvent.Trigger(SocietiesEventType.CloseLevel);
            }
            else if (CanvasSocietiesRaceGroup.IsOpened)
            {
                SocietiesRaceGroupEvent.Trigger(SocietiesRaceGroupEventType.Back);
            }
            else
            {
                CloseView();
            }
        }

        /// <summary>
        /// The caches must be filled before SwapLevelAndRankEntry, which hides the _txtLevel found
        /// by CacheHudNodes and reads txt_MenuName's font size.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            CacheHudNodes();
            CacheSceneNodes();
            CacheMenuNodes();
            SwapLevelAndRankEntry();
            // The member display receives this class's Select, so it resolves its nodes through
            // the same root cache.
            _sceneMembers = new SocietiesSceneMembers(Select("SceneMembers")?.GetComponent<RectTransform>(), Select);
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            BindClick("img_Flag", OnClickFlag);
            BindClick("btn_FlagEdit", OnClickFlag);
            BindClick("btn_ClubDetail", OpenClubInfoCanvas);
            BindClick("btn_Member", OnClickMember);
            BindClick("btn_Level", OnClickRank);
            BindClick("btn_Menu", OnClickMenuToggle);
            // Tapping the mask collapses the menu with the cancel sound instead of the default
            // click sound.
            BindClick("btn_MenuMask", () => ToggleMenu(false), SoundType.Cancel);
            // Each chip gets a transparent raycast Image, if it lacks a Graphic, before its click
            // is bound, so the chip area can receive taps.
            EnsureRaycastArea("img_TrainingChip");
            BindClick("img_TrainingChip", CanvasSocietiesTrainInfo.Open);
            EnsureRaycastArea("img_CosCurrencyChip");
            BindClick("img_CosCurrencyChip", OnClickReviewChip);
            EnsureRaycastArea("img_FundsChip");
            BindClick("img_FundsChip", OnClickFundsChip);

            for (int i = 0; i < SceneKeys.Length; i++)
            {
                // The cast is copied into a variable declared inside the loop, so each lambda
                // captures its own entry instead of all sharing the loop counter i.
                SocietiesScene entry = (SocietiesScene)i;
                BindClick("btn_" + SceneKeys[i], () => OnClickScene(entry));
            }

            for (int i = 0; i < MenuKeys.Length; i++)
            {
                SocietiesMenu item = (SocietiesMenu)i;
                BindClick("btn_Menu" + MenuKeys[i], () => OnClickMenu(item));
            }
        }

        /// <summary>
        /// The class implements ten listener interfaces, and each cast picks which event type is
        /// registered. UnregisterEvent mirrors this list exactly, so adding a listener means adding
        /// it in both places.
        /// </summary>
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe((IEventListener<SocietiesEvent>)this);
            EventMGR.Subscribe((IEventListener<LobbyEvent>)this);
            EventMGR.Subscribe((IEventListener<BackEvent>)this);
            EventMGR.Subscribe((IEventListener<WalletEvent>)this);
            EventMGR.Subscribe((IEventListener<RedPointEvent>)this);
            EventMGR.Subscribe((IEventListener<SocietiesNewsEvent>)this);
            EventMGR.Subscribe((IEventListener<SocietiesBossEvent>)this);
            EventMGR.Subscribe((IEventListener<SocietiesReviewEvent>)this);
            EventMGR.Subscribe((IEventListener<SocietiesShopEvent>)this);
            EventMGR.Subscribe((IEventListener<SocietiesRaceGroupEvent>)this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe((IEventListener<SocietiesEvent>)this);
            EventMGR.UnSubscribe((IEventListener<LobbyEvent>)this);
            EventMGR.UnSubscribe((IEventListener<BackEvent>)this);
            EventMGR.UnSubscribe((IEventListener<WalletEvent>)this);
            EventMGR.UnSubscribe((IEventListener<RedPointEvent>)this);
            EventMGR.UnSubscribe((IEventListener<SocietiesNewsEvent>)this);
            EventMGR.UnSubscribe((IEventListener<SocietiesBossEvent>)this);
            EventMGR.UnSubscribe((IEventListener<SocietiesReviewEvent>)this);
            EventMGR.UnSubscribe((IEventListener<SocietiesShopEvent>)this);
            EventMGR.UnSubscribe((IEventListener<SocietiesRaceGroupEvent>)this);
        }

        /// <summary>
        /// Starts hidden with the menu collapsed. HideCanvas here sends no wallet refresh because
        /// IsOpened is still false.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            ApplyStaticTexts();
            ToggleMenu(false);
            HideCanvas();
        }

        /// <summary>
        /// Picks how to get data. Inside the club room it refreshes info and review directly. With
        /// an enter request already pending it only schedules RetryEnterIfStuckAsync. Otherwise it
        /// asks SocietiesRoom to enter. A player with no club (id 0 or less) triggers no request at
        /// all.
        /// </summary>
        private void RequestData()
        {
            if (SocietiesDefine.MyClubID <= 0)
            {
                return;
            }

            if (CacheData.Inst.InClubRoom)
            {
                SocietiesRefresh.Info("");
                SocietiesRefresh.ReviewInfo("LobbyCache");
                return;
            }

            if (CacheData.Inst.PendingClubEnter)
            {
                RetryEnterIfStuckAsync().Forget();
                return;
            }

            SocietiesRoom.EnsureEnter();
        }

        /// <summary>
        /// Example: in the club room with no snapshot, the cached SocietiesCache.MyInfo is applied
        /// first, and if it is non-null the view shows at once. Outside the room, usable is false
        /// even when a snapshot exists, so a waiting layer is raised and SetMyInfo later calls
        /// ShowView.
        /// </summary>
        private void OpenInfoView()
        {
            bool inClubRoom = CacheData.Inst.InClubRoom;
            if (_info == null && inClubRoom)
            {
                SetMyInfo(SocietiesCache.MyInfo);
            }

            /// <summary>已在社團房間且有快取資料時直接顯示，不掛等待層。</summary>
            bool usable = _info != null && inClubRoom;
            // Set before RequestData, so any SetMyInfo that arrives from this point on, including
            // during the request, finishes the open.
            _waitingFirstSnapshot = !usable;
            if (!usable)
            {
                WaitingEvent.Trigger(WaitingEventType.StartWaiting);
                // The new id makes any earlier timeout from a previous open stale.
                int requestID = ++_openRequestID;
                WaitFirstSnapshotAsync(requestID).Forget();
            }

            RequestData();
            PrewarmBossCanvas();
            // Runs again on every open, so the labels pick up the current localization.
            ApplyStaticTexts();
            if (usable)
            {
                ShowView();
            }
        }

        /// <summary>
        /// 入口開啟時預先建立每日與每週討伐頁。
        /// </summary>
        private void PrewarmBossCanvas()
        {
            // No callback is given here, so no open event follows; compare OpenBossCanvas, which
            // opens the page from the clone callback.
            LobbyCreate.Inst.CloneSocietiesDailyBoss(null);
            LobbyCreate.Inst.CloneSocietiesWeekBoss(null);
        }

        /// <summary>
        /// Ends the waiting layer only when one was raised, so EndWaiting is never sent without a
        /// StartWaiting. It then shows the canvas, marks it opened, refreshes the wallet and
        /// announces GoTo League, which this view's LobbyEvent handler ignores.
        /// </summary>
        private void ShowView()
        {
            if (_waitingFirstSnapshot)
            {
                _waitingFirstSnapshot = false;
                WaitingEvent.Trigger(WaitingEventType.EndWaiting);
            }

            ShowCanvas();
            IsOpened = true;
            WalletEvent.Trigger(WalletEventType.WalletRefresh);
            LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.League);
            _sceneMembers?.Restart();
        }

        public override void ShowCanvas()
        {
            base.ShowCanvas();
            _sceneMembers?.Restart();
        }

        /// <summary>
        /// IsOpened is read before the base hide, so the wallet refresh fires only when the page
        /// was actually open, not on the initial hide from InitializeData.
        /// </summary>
        public override void HideCanvas()
        {
            bool wasOpened = IsOpened;
            base.HideCanvas();
            IsOpened = false;
            _sceneMembers?.Stop();
            if (wasOpened)
            {
                WalletEvent.Trigger(WalletEventType.WalletRefresh);
            }
        }

        /// <summary>
        /// Clears the static flag so other classes do not see a destroyed page as open.
        /// </summary>
        protected override void OnDestroy()
        {
            _sceneMembers?.Stop();
            IsOpened = false;
            base.OnDestroy();
        }

        /// <summary>
        /// 中止等待第一筆資料並關閉等待層；遞增請求序號讓舊的逾時計時失效。
        /// </summary>
        private void AbortWaitingOpen()
        {
            // With no wait in progress there is nothing to end, and returning keeps EndWaiting
            // from being sent without a matching StartWaiting.
            if (!_waitingFirstSnapshot)
            {
                return;
            }

            _waitingFirstSnapshot = false;
            _openRequestID++;
            WaitingEvent.Trigger(WaitingEventType.EndWaiting);
        }

        /// <summary>
        /// 進入社團房間的請求仍在途時，等待一段時間後若仍未進入就強制重新進入。
        /// </summary>
        private async UniTaskVoid RetryEnterIfStuckAsync()
        {
            // SuppressCancellationThrow returns true when the delay was cancelled through the
            // token from SafeGetDestroyToken; in that case nothing more runs.
            if (await UniTask.Delay(EnterRetryDelayMs, false, PlayerLoopTiming.Update, SafeGetDestroyToken(), false).SuppressCancellationThrow())
            {
                return;
            }

            // After the 3000 ms wait it stops if the page was closed meanwhile (neither shown nor
            // waiting), or if the room has since been entered.
            if (!IsShow && !_waitingFirstSnapshot)
            {
                return;
            }

            if (CacheData.Inst == null || CacheData.Inst.InClubRoom)
            {
                return;
            }

            SocietiesRoom.ForceEnter();
        }

        /// <summary>第一筆資料逾時未到時清除等待旗標。</summary>
        private async UniTaskVoid WaitFirstSnapshotAsync(int requestID)
        {
            // Same cancellation handling as RetryEnterIfStuckAsync, with the 16000 ms open
            // timeout.
            if (await UniTask.Delay(OpenTimeoutMs, false, PlayerLoopTiming.Update, SafeGetDestroyToken(), false).SuppressCancellationThrow())
            {
                return;
            }

            /// <summary>已被較新的請求取代時不處理。</summary>
            if (requestID != _openRequestID)
            {
                return;
            }

            // Only the flag is cleared here. After this, a late SetMyInfo no longer calls ShowView
            // for this open.
            _waitingFirstSnapshot = false;
        }

        /// <summary>
        /// Each lookup may yield null when a node is missing. Every later write goes through the
        /// null-checking SetText, SetActive or explicit checks.
        /// </summary>
        private void CacheHudNodes()
        {
            _flag.Bind(SelectImage("img_Flag"), SelectText("txt_Flag"));
            _btnFlagEdit = Select("btn_FlagEdit");
            _txtClubName = SelectText("txt_ClubName");
            _txtLevel = SelectText("txt_Level");
            _imgExpValue = SelectImage("img_ExpValue");
            _txtExp = SelectText("txt_Exp");
            _txtMemberCount = SelectText("txt_MemberCount");
            _txtFunds = SelectText("txt_Funds");
            _txtTraining = SelectText("txt_Training");
            _txtCosCurrency = SelectText("txt_CosCurrency");
            _rectFundsChip = Select("img_FundsChip")?.GetComponent<RectTransform>();
        }

        /// <summary>
        /// 隱藏等級文字，排名標籤對齊等級圖示的高度，並沿用選單名稱的字級。
        /// </summary>
        private void SwapLevelAndRankEntry()
        {
            // Hides the level number and places the rank label at the level icon's height.
            Image rankSeal = SelectImage("img_LevelIcon");
            SetActive(_txtLevel != null ? _txtLevel.gameObject : null, false);
            Text rankText = SelectText("txt_LevelLabel");
            if (rankText != null && rankSeal != null)
            {
                // Only y is copied, so the label keeps its own x and lines up vertically with the
                // icon.
                var pos = rankText.rectTransform.anchoredPosition;
                pos.y = rankSeal.rectTransform.anchoredPosition.y;
                rankText.rectTransform.anchoredPosition = pos;
            }

            var menuText = SelectText("txt_MenuName");
            if (rankText != null && menuText != null)
            {
                rankText.fontSize = menuText.fontSize;
            }
        }

        /// <summary>
        /// The lists are cleared and refilled so index i always matches SceneKeys i. A missing node
        /// adds null instead of shifting later entries, and users of the list skip nulls.
        /// </summary>
        private void CacheSceneNodes()
        {
            _sceneLabels.Clear();
            _sceneRedPoints.Clear();
            for (int i = 0; i < SceneKeys.Length; i++)
            {
                _sceneLabels.Add(SelectText("txt_" + SceneKeys[i] + "Name"));
                _sceneRedPoints.Add(Select("img_" + SceneKeys[i] + "RedPoint"));
            }
        }

        /// <summary>
        /// Same rule as CacheSceneNodes for menu entries. The collapsed-menu dot and the member dot
        /// are cached here too, as single nodes.
        /// </summary>
        private void CacheMenuNodes()
        {
            _menuLabels.Clear();
            _menuRedPoints.Clear();
            _menuPanel = Select("MenuPanel");
            _menuMask = Select("btn_MenuMask");
            _imgMenuArrow = SelectImage("img_MenuArrow");
            _menuRedPoint = Select("img_MenuRedPoint");
            _memberRedPoint = Select("img_MenuMemberRedPoint");
            for (int i = 0; i < MenuKeys.Length; i++)
            {
                _menuLabels.Add(SelectText("txt_Menu" + MenuKeys[i] + "Name"));
                _menuRedPoints.Add(Select("img_Menu" + MenuKeys[i] + "RedPoint"));
            }
        }

        /// <summary>
        /// Every node lookup in this class goes through Utilities.Select with the root transform
        /// cache and this transform.
        /// </summary>
        private GameObject Select(string node)
        {
            return Utilities.Select(RootTransformCache, base.transform, node);
        }

        private Text SelectText(string node)
        {
            return Select(node)?.GetComponent<Text>();
        }

        private Image SelectImage(string node)
        {
            return Select(node)?.GetComponent<Image>();
        }

        /// <summary>
        /// Missing nodes are skipped without error. An existing ClickEventWithSound is reused and
        /// its callback replaced, so binding the same node twice keeps only the last call.
        /// </summary>
        private void BindClick(string node, Action call, SoundType soundType = SoundType.ButtonClick)
        {
            GameObject obj = Select(node);
            if (obj == null)
            {
                return;
            }

            ClickEventWithSound click = obj.GetOrAddComponent<ClickEventWithSound>();
            click.SoundType = soundType;
            click.OnClickCall = call;
        }

        /// <summary>
        /// 沒有 Graphic 的可點區補上透明 Image，讓點擊能被接收。
        /// </summary>
        private void EnsureRaycastArea(string node)
        {
            // A node that already has any Graphic is left unchanged; only nodes with none get the
            // added image.
            GameObject go = Select(node);
            if (go == null || go.GetComponent<Graphic>() != null)
            {
                return;
            }

            Image img = go.AddComponent<Image>();
            img.color = Color.clear;
            img.raycastTarget = true;
            // The image is fully transparent and culled from drawing, while raycastTarget still
            // lets it receive taps.
            img.canvasRenderer.cullTransparentMesh = true;
        }

        /// <summary>
        /// Loops run over the cached label lists, so label i takes SceneLocKeys i or MenuLocKeys i.
        /// The remaining labels are looked up fresh by node name on each call.
        /// </summary>
        private void ApplyStaticTexts()
        {
            for (int i = 0; i < _sceneLabels.Count; i++)
            {
                string text = Localized(SceneLocKeys[i], SceneNames[i]);
                if (text != null)
                {
                    // FitInBox runs before the text is set and takes the label's fontSize as the
                    // upper limit. Best fit changes the drawn size, not fontSize, so repeated
                    // calls keep the designed size as the maximum.
                    FitInBox(_sceneLabels[i]);
                    SetText(_sceneLabels[i], text);
                }
            }

            for (int i = 0; i < _menuLabels.Count; i++)
            {
                string text = Localized(MenuLocKeys[i], MenuNames[i]);
                if (text != null)
                {
                    SetText(_menuLabels[i], text);
                    if (_menuLabels[i] != null)
                    {
                        // The fixed 22 to 34 range is set on each label before the whole list is
                        // passed to SocietiesRaceGroupUiKit.FitOneLineSameSize.
                        _menuLabels[i].resizeTextMaxSize = MenuLabelMaxSize;
                        _menuLabels[i].resizeTextMinSize = MenuLabelMinSize;
                    }
                }
            }

            SocietiesRaceGroupUiKit.FitOneLineSameSize(_menuLabels);

            SetText(SelectText("txt_FundsLabel"), Localized(LocKeyFundsLabel, "社團經費"));
            SetText(SelectText("txt_TrainingLabel"), Localized(LocKeyTrainingLabel, "訓練值"));
            SetText(SelectText("txt_CosCurrencyLabel"), Localized(LocKeyReviewLabel, "本週評鑑度"));
            SetText(SelectText("txt_MemberLabel"), Localized(LocKeyMemberLabel, "社團成員"));

            // The rank label occupies the slot that SwapLevelAndRankEntry moved next to the level
            // icon; tapping btn_Level opens the rank page.
            SetText(SelectText("txt_LevelLabel"), Localized(LocKeyRankLabel, "社團排名"));
            Text menuNameText = SelectText("txt_MenuName");
            FitInBox(menuNameText);
            SetText(menuNameText, Localized(LocKeyMenuName, "社團管理"));
        }

        /// <summary>
        /// 標籤文字放不下時自動縮小字級塞進格子，最大為原本字級、最小為 MinFitFontSize。
        /// </summary>
        private static void FitInBox(Text text)
        {
            // Wrap plus Truncate keeps the text inside its rect, so best fit shrinks it instead of
            // overflowing. For example, a label designed at 30 may draw anywhere from 30 down to
            // 20.
            if (text == null)
            {
                return;
            }

            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            /// <summary>預設字級就是理想字級：放得下時不縮小。</summary>
            text.resizeTextMaxSize = text.fontSize;
            text.resizeTextMinSize = MinFitFontSize;
            text.resizeTextForBestFit = true;
        }

        /// <summary>
        /// Both an empty key and an empty or null lookup return the fallback. With string.Empty as
        /// the fallback, as for the funds tip, the result may be empty.
        /// </summary>
        private static string Localized(string messageID, string fallback)
        {
            if (string.IsNullOrEmpty(messageID))
            {
                return fallback;
            }

            string text = LocalizationMGR.Inst.GetLocalizedString(messageID);
            return string.IsNullOrEmpty(text) ? fallback : text;
        }

        /// <summary>
        /// A null snapshot is ignored and the previous one kept. Texts, HUD, leader-only controls
        /// and red points are updated before ShowView, so a view shown by this call already
        /// displays the new data.
        /// </summary>
        private void SetMyInfo(SocietiesMyInfo info)
        {
            if (info == null)
            {
                return;
            }

            _info = info;
            ApplyStaticTexts();
            ApplyHud(info);
            RefreshRolePermission(info);
            RefreshRedPoints(info);
            // The member display restarts only while visible; otherwise ShowView or ShowCanvas
            // restarts it.
            if (IsShow)
            {
                _sceneMembers?.Restart();
            }

            if (_waitingFirstSnapshot)
            {
                ShowView();
            }

            // Consumes at most one pending return target per snapshot, in this priority order, and
            // only once the page is open. Each flag is cleared before its page opens, so a later
            // snapshot does not open the same page again.
            if (IsOpened && CacheData.Inst.ReturnToSocietiesDailyBoss)
            {
                CacheData.Inst.ReturnToSocietiesDailyBoss = false;
                OpenBossCanvas();
            }
            else if (IsOpened && CacheData.Inst.ReturnToSocietiesWeekBoss)
            {
                CacheData.Inst.ReturnToSocietiesWeekBoss = false;
                OpenWeekBossCanvas();
            }
            else if (IsOpened && CacheData.Inst.ReturnToSocietiesDispatch)
            {
                CacheData.Inst.ReturnToSocietiesDispatch = false;
                OpenDispatchCanvas();
            }
            else if (IsOpened && CacheData.Inst.ReturnToSocietiesRaceGroup)
            {
                CacheData.Inst.ReturnToSocietiesRaceGroup = false;
                OpenRaceGroupCanvas(true);
            }
        }

        /// <summary>
        /// Used on a full close to the lobby and on CloseInfo while hidden, so no stale return
        /// target reopens a sub-page on the next snapshot. A missing cache instance is tolerated.
        /// </summary>
        private static void ClearReturnFlags()
        {
            CacheData cache = CacheData.Inst;
            if (cache == null)
            {
                return;
            }

            cache.ReturnToSocietiesDailyBoss = false;
            cache.ReturnToSocietiesWeekBoss = false;
            cache.ReturnToSocietiesDispatch = false;
            cache.ReturnToSocietiesRaceGroup = false;
        }

        private void ApplyHud(SocietiesMyInfo info)
        {
            // The badge id is turned into a flag index through SocietiesFlagDefine before it is
            // applied.
            _flag.Apply(SocietiesFlagDefine.IndexOf(info.BadgeID));
            SetText(_txtClubName, info.Name);
            SetText(_txtExp, info.ExpLabel);
            if (_imgExpValue != null)
            {
                _imgExpValue.fillAmount = info.ExpRate;
            }
            SetText(_txtMemberCount, info.MemberLabel);
            // N0 with the invariant culture gives comma-grouped whole numbers whatever the device
            // locale; for example 1234567 shows as 1,234,567.
            SetText(_txtFunds, info.ClubFund.ToString("N0", System.Globalization.CultureInfo.InvariantCulture));
            SetText(_txtTraining, info.TrainValue.ToString("N0", System.Globalization.CultureInfo.InvariantCulture));
            RefreshReviewScore();
        }

        private void RefreshReviewScore()
        {
            SocietiesReviewListInfo review = SocietiesCache.Review;
            // A null review or a null This entry shows the dash; otherwise ScoreTotal is formatted
            // by SocietiesReviewDefine.Num.
            SetText(_txtCosCurrency, review?.This == null ? ReviewEmptyText : SocietiesReviewDefine.Num(review.This.ScoreTotal));
        }

        /// <summary>
        /// Reads the medal count and clamps anything not positive to 0, including the -1 used when
        /// ItemTool has no instance. For example, -1 becomes 0 and 15 stays 15.
        /// </summary>
        private static long ClubMedal
        {
            get
            {
                long medal = ItemTool.Inst != null ? ItemTool.Inst.GetItem("ClubMedal", MedalTargetID) : -1L;
                return medal <= 0L ? 0L : medal;
            }
        }

        private void RefreshRolePermission(SocietiesMyInfo info)
        {
            // Only the leader sees the edit button. OnClickFlag checks again because the flag
            // image is also bound and any member can tap it.
            SetActive(_btnFlagEdit, info.IsLeader);
        }

        /// <summary>
        /// dot may be null. Every check below treats a missing flag as false while still consulting
        /// the client-side caches.
        /// </summary>
        private void RefreshRedPoints(SocietiesMyInfo info)
        {
            SocietiesRedDot dot = info.RedDot;
            for (int i = 0; i < _sceneRedPoints.Count; i++)
            {
                if (_sceneRedPoints[i] == null)
                {
                    continue;
                }

                // The index is cast to SocietiesScene, which relies on _sceneRedPoints following
                // SceneKeys order.
                SetActive(_sceneRedPoints[i], HasSceneDot((SocietiesScene)i, dot));
            }

            // Shown only to members who can review, and only when the snapshot's Info flag or a
            // pending application is set.
            SetActive(_memberRedPoint, info.CanReview && ((dot?.Info ?? false) || SocietiesCache.HasPendingApply));

            // any gathers the menu items, so the collapsed menu button shows a dot whenever a
            // hidden item has one.
            bool any = false;
            for (int i = 0; i < _menuRedPoints.Count; i++)
            {
                bool show = HasMenuDot((SocietiesMenu)i, dot);
                any |= show;
                SetActive(_menuRedPoints[i], show);
            }

            SetActive(_menuRedPoint, any);
            // The race entry dot depends on time rather than on events, so each refresh may
            // schedule a recheck at the next open flip.
            ScheduleRaceDotFlip();
        }

        /// <summary>競速入口紅點會在下一次開放切換時變化，屆時重新整理紅點。</summary>
        private void ScheduleRaceDotFlip()
        {
            // A flip time of 0 or less means there is nothing to wait for. A time equal to the
            // running wait is skipped, so frequent refreshes do not stack waits.
            long flipAt = SocietiesRaceGroupDefine.NextOpenFlipAt();
            if (flipAt <= 0L || flipAt == _raceDotFlipAt)
            {
                return;
            }

            _raceDotFlipAt = flipAt;
            WaitRaceDotFlipAsync(flipAt).Forget();
        }

        private async UniTaskVoid WaitRaceDotFlipAsync(long flipAt)
        {
            // Example: a flip at server time 10000 ms with server now at 7500 gives 2500 + 1000 =
            // 3500 ms. A flip 500 ms in the past gives 500 ms, and one more than 1000 ms past
            // gives 0.
            long waitMs = Math.Max(flipAt - SocietiesRaceGroupDefine.ServerNowMs + RaceDotFlipSlackMs, 0L);
            // Clamped to int.MaxValue because the delay takes an int, while waitMs is a long.
            int delayMs = (int)Math.Min(waitMs, int.MaxValue);
            // ignoreTimeScale is true here, unlike the other delays, so scaled or paused game time
            // does not shift a server-time deadline. If a newer flip has replaced _raceDotFlipAt,
            // this wait ends without refreshing.
            if (await UniTask.Delay(delayMs, true, PlayerLoopTiming.Update, SafeGetDestroyToken(), false).SuppressCancellationThrow()
                || flipAt != _raceDotFlipAt)
            {
                return;
            }

            // Reset before refreshing, so the ScheduleRaceDotFlip call inside RefreshRedPoints can
            // start the next wait.
            _raceDotFlipAt = 0L;
            if (_info != null)
            {
                RefreshRedPoints(_info);
            }
        }

        /// <summary>
        /// Each entry combines a snapshot flag, where there is one, with client-side state. Boss,
        /// News and Dispatch read the snapshot; Exchange, RaceGroup and Shop use only client-side
        /// checks.
        /// </summary>
        private static bool HasSceneDot(SocietiesScene entry, SocietiesRedDot dot)
        {
            switch (entry)
            {
                case SocietiesScene.Boss:
                    return (dot?.Boss == true) || SocietiesCache.HasBossRunLeft;
                case SocietiesScene.Exchange:
                    return SocietiesExchangeRedDot.HasUnread || SocietiesSlotUpgradeRedDot.HasDot;
                case SocietiesScene.News:
                    return (dot?.News == true) || SocietiesChatRedDot.HasUnread || SocietiesReportRedDot.HasNew;
                case SocietiesScene.Dispatch:
                    return SocietiesCache.HasClaimableDispatch || (dot?.Dispatch == true);
                case SocietiesScene.RaceGroup:
                    return SocietiesRaceGroupDefine.HasEntryDot;
                case SocietiesScene.Shop:
                    return SocietiesShopRedDot.HasDot(ClubMedal);
            }

            return false;
        }

        private static bool HasMenuDot(SocietiesMenu item, SocietiesRedDot dot)
        {
            // Only Plan can show a dot; Level, Review and ClubInfo always return false.
            return item == SocietiesMenu.Plan
                   && ((dot?.Plan ?? false) || SocietiesPlanRedDot.HasDot);
        }

        /// <summary>右側選單是否展開。</summary>
        private bool IsMenuOpened
        {
            // The panel's own active state decides, so a missing panel counts as closed.
            get { return _menuPanel != null && _menuPanel.activeSelf; }
        }

        private void OnClickMenuToggle()
        {
            ToggleMenu(!IsMenuOpened);
        }

        /// <summary>
        /// Panel and mask switch together, and tapping the mask closes the menu. The arrow turns to
        /// 180 degrees when open and back to 0 when closed.
        /// </summary>
        private void ToggleMenu(bool open)
        {
            SetActive(_menuPanel, open);
            SetActive(_menuMask, open);
            if (_imgMenuArrow != null)
            {
                _imgMenuArrow.rectTransform.localEulerAngles = new Vector3(0f, 0f, open ? MenuArrowOpenAngle : 0f);
            }
        }

        /// <summary>
        /// Ignored until a snapshot exists. Every SocietiesScene value has a case, so the default
        /// tip shows only for a value outside the enum.
        /// </summary>
        private void OnClickScene(SocietiesScene entry)
        {
            if (_info == null)
            {
                return;
            }

            switch (entry)
            {
                case SocietiesScene.Boss:
                    OpenBossCanvas();
                    break;
                case SocietiesScene.RaceGroup:
                    OpenRaceGroupCanvas(false);
                    break;
                case SocietiesScene.Shop:
                    OpenShopCanvas();
                    break;
                case SocietiesScene.Exchange:
                    OpenExchangeCanvas();
                    break;
                case SocietiesScene.News:
                    OpenNewsCanvas();
                    break;
                case SocietiesScene.Dispatch:
                    OpenDispatchCanvas();
                    break;
                default:
                    ShowTip(LocKeyProcessing);
                    break;
            }
        }

        private void OnClickMenu(SocietiesMenu item)
        {
            if (_info == null)
            {
                return;
            }

            // The menu collapses before the chosen page opens, so it is not left open underneath.
            ToggleMenu(false);
            switch (item)
            {
                case SocietiesMenu.Level:
                    OpenLevelCanvas();
                    break;
                case SocietiesMenu.Plan:
                    OpenPlanCanvas();
                    break;
                case SocietiesMenu.Review:
                    OpenReviewCanvas();
                    break;
                case SocietiesMenu.ClubInfo:
                    OpenClubInfoCanvas();
                    break;
            }
        }

        private void OnClickMember()
        {
            if (_info == null)
            {
                return;
            }

            OpenMemberCanvas();
        }

        /// <summary>點排名標籤開啟排名頁。</summary>
        private void OnClickRank()
        {
            if (_info == null)
            {
                return;
            }

            OpenRankCanvas();
        }

        /// <summary>點本週評鑑度開啟評鑑頁。</summary>
        private void OnClickReviewChip()
        {
            if (_info == null)
            {
                return;
            }

            OpenReviewCanvas();
        }

        /// <summary>經費說明提示，跟隨經費欄位顯示。</summary>
        private void OnClickFundsChip()
        {
            // Unlike the other chips, this works without a snapshot. The tip is placed from
            // _rectFundsChip and is empty when the key has no localization.
            CanvasSocietiesTip.Show(_rectFundsChip, Localized(LocKeyFundsTip, string.Empty));
        }

        /// <summary>
        /// Each opener copies _info into a local before cloning, so the callback captures that
        /// local rather than the field and passes the snapshot from click time.
        /// </summary>
        private void OpenMemberCanvas()
        {
            SocietiesMyInfo info = _info;
            LobbyCreate.Inst.CloneSocietiesMember(delegate
            {
                SocietiesEvent.Trigger(SocietiesEventType.OpenMember, null, null, info);
            });
        }

        private void OpenClubInfoCanvas()
        {
            SocietiesMyInfo info = _info;
            LobbyCreate.Inst.CloneSocietiesClubInfo(delegate
            {
                SocietiesEvent.Trigger(SocietiesEventType.OpenClubInfo, null, null, info);
            });
        }

        private void OpenLevelCanvas()
        {
            SocietiesMyInfo info = _info;
            LobbyCreate.Inst.CloneSocietiesLevel(delegate
            {
                SocietiesEvent.Trigger(SocietiesEventType.OpenLevel, null, null, info);
            });
        }

        /// <summary>
        /// track is true only when SetMyInfo reopens the page after a race group return; the entry
        /// click passes false.
        /// </summary>
        private void OpenRaceGroupCanvas(bool track = false)
        {
            CanvasSocietiesRaceGroup.Open(track);
        }

        /// <summary>
        /// News and exchange receive no snapshot. Both open through SocietiesNewsEvent with the
        /// Chat tab, exchange using its own OpenExchange type.
        /// </summary>
        private void OpenNewsCanvas()
        {
            LobbyCreate.Inst.CloneSocietiesNews(delegate
            {
                SocietiesNewsEvent.Trigger(SocietiesNewsEventType.OpenNews, SocietiesNewsTab.Chat);
            });
        }

        private void OpenExchangeCanvas()
        {
            LobbyCreate.Inst.CloneSocietiesExchange(delegate
            {
                SocietiesNewsEvent.Trigger(SocietiesNewsEventType.OpenExchange, SocietiesNewsTab.Chat);
            });
        }

        private void OpenShopCanvas()
        {
            /// <summary>進商店即視為已讀，立刻清掉商店紅點。</summary>
            SocietiesShopRedDot.MarkSeen();
            // Refreshes at once after MarkSeen, so the shop entry dot is already gone when the
            // shop page opens.
            if (_info != null)
            {
                RefreshRedPoints(_info);
            }
            SocietiesMyInfo info = _info;
            LobbyCreate.Inst.CloneSocietiesShop(delegate
            {
                SocietiesShopEvent.Trigger(SocietiesShopEventType.OpenShop, info, null, null, SocietiesShopTab.Club);
            });
        }

        /// <summary>
        /// Opens the daily boss page; the weekly page is opened only by a week-boss return through
        /// OpenWeekBossCanvas.
        /// </summary>
        private void OpenBossCanvas()
        {
            SocietiesMyInfo info = _info;
            LobbyCreate.Inst.CloneSocietiesDailyBoss(delegate
            {
                SocietiesBossEvent.Trigger(SocietiesBossEventType.OpenDailyBoss, info);
            });
        }

        private void OpenWeekBossCanvas()
        {
            SocietiesMyInfo info = _info;
            LobbyCreate.Inst.CloneSocietiesWeekBoss(delegate
            {
                SocietiesBossEvent.Trigger(SocietiesBossEventType.OpenWeekBoss, info);
            });
        }

        private void OpenReviewCanvas()
        {
            SocietiesMyInfo info = _info;
            LobbyCreate.Inst.CloneSocietiesReview(delegate
            {
                SocietiesReviewEvent.Trigger(SocietiesReviewEventType.OpenReview, info);
            });
        }

        private void OpenPlanCanvas()
        {
            SocietiesMyInfo info = _info;
            LobbyCreate.Inst.CloneSocietiesPlan(delegate
            {
                SocietiesBuildEvent.Trigger(SocietiesBuildEventType.OpenPlan, info);
            });
        }

        private void OpenDispatchCanvas()
        {
            SocietiesMyInfo info = _info;
            LobbyCreate.Inst.CloneSocietiesDispatch(delegate
            {
                SocietiesDispatchEvent.Trigger(SocietiesDispatchEventType.OpenDispatch, info);
            });
        }

        private void OpenRankCanvas()
        {
            SocietiesMyInfo info = _info;
            LobbyCreate.Inst.CloneSocietiesRank(delegate
            {
                SocietiesEvent.Trigger(SocietiesEventType.OpenRank, null, null, info);
            });
        }

        /// <summary>
        /// Sends close events to every sub-page, whether or not it is open, then collapses the
        /// menu, hides and restores the lobby music. goLobby false, used when GoTo leads elsewhere,
        /// keeps return flags and skips the lobby navigation, so the new destination is not
        /// overridden.
        /// </summary>
        private void CloseView(bool goLobby = true)
        {
            if (goLobby)
            {
                ClearReturnFlags();
            }

            AbortWaitingOpen();
            _sceneMembers?.Stop();
            // All pages are closed in one pass here, unlike the back handler, which closes one
            // layer per press.
            SocietiesEvent.Trigger(SocietiesEventType.CloseClubInfo);
            SocietiesEvent.Trigger(SocietiesEventType.CloseLevel);
            SocietiesEvent.Trigger(SocietiesEventType.CloseMember);
            SocietiesEvent.Trigger(SocietiesEventType.CloseManage);
            SocietiesEvent.Trigger(SocietiesEventType.CloseRank);
            SocietiesDispatchEvent.Trigger(SocietiesDispatchEventType.CloseDispatch);
            SocietiesBuildEvent.Trigger(SocietiesBuildEventType.ClosePlan);
            SocietiesReviewEvent.Trigger(SocietiesReviewEventType.CloseReview);
            SocietiesBossEvent.Trigger(SocietiesBossEventType.CloseDailyBoss);
            SocietiesBossEvent.Trigger(SocietiesBossEventType.CloseWeekBoss);
            SocietiesBossRuleEvent.Trigger(SocietiesBossRuleEventType.CloseRule);
            SocietiesDailyBossRuleEvent.Trigger(SocietiesDailyBossRuleEventType.CloseRule);
            SocietiesWeekBossRankEvent.Trigger(SocietiesWeekBossRankEventType.CloseWeekBossRank);
            SocietiesBossChallengeEvent.Trigger(SocietiesBossChallengeEventType.CloseChallenge);
            SocietiesMilestoneEvent.Trigger(SocietiesMilestoneEventType.CloseMilestone);
            SocietiesEvent.Trigger(SocietiesEventType.CloseBadge);
            SocietiesEvent.Trigger(SocietiesEventType.CloseAppoint);
            SocietiesEvent.Trigger(SocietiesEventType.CloseReview);
            SocietiesEvent.Trigger(SocietiesEventType.CloseTextEdit);
            SocietiesNewsEvent.Trigger(SocietiesNewsEventType.CloseNews);
            SocietiesNewsEvent.Trigger(SocietiesNewsEventType.CloseExchange);
            SocietiesShopEvent.Trigger(SocietiesShopEventType.CloseShop);
            SocietiesRaceGroupEvent.Trigger(SocietiesRaceGroupEventType.CloseRaceGroup);
            ToggleMenu(false);
            HideCanvas();
            SocietiesBgm.RestoreLobby();
            if (!goLobby)
            {
                return;
            }

            // The lobby navigation and position update happen only on a full close.
            LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Lobby);
            CacheData.Inst.SetNowPosition(NowPosition.Lobby);
        }

        /// <summary>
        /// Both img_Flag and btn_FlagEdit route here. The leader check therefore also guards the
        /// flag image, which non-leaders can still tap.
        /// </summary>
        private void OnClickFlag()
        {
            if (_info == null || !_info.IsLeader)
            {
                /// <summary>只有社長可編輯旗幟。</summary>
                return;
            }

            OpenBadgeCanvas();
        }

        private void OpenBadgeCanvas()
        {
            SocietiesMyInfo info = _info;
            LobbyCreate.Inst.CloneSocietiesBadge(delegate
            {
                SocietiesEvent.Trigger(SocietiesEventType.OpenBadge, null, null, info);
            });
        }

        /// <summary>
        /// Uses the raw lookup without the fallback that Localized applies.
        /// </summary>
        private static void ShowTip(string locKey)
        {
            TipEvent.Trigger(TipEventType.Fade, LocalizationMGR.Inst.GetLocalizedString(locKey));
        }

        /// <summary>
        /// Null targets are skipped, so a layout missing a node leaves that piece unset instead of
        /// throwing; SetActive below follows the same rule.
        /// </summary>
        private static void SetText(Text target, string value)
        {
            if (target != null)
            {
                target.text = value;
            }
        }

        private static void SetActive(GameObject target, bool active)
        {
            if (target != null)
            {
                target.SetActive(active);
            }
        }

        /// <summary>設定圖像的透明度。</summary>
        private static void SetAlpha(Graphic target, float alpha)
        {
            if (target == null)
            {
                return;
            }

            Color color = target.color;
            color.a = alpha;
            target.color = color;
        }
    }
}
