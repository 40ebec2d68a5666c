/*
 * Drives the club race-group lobby screen: a home panel with the sign-up card, status cards and
 * entry buttons, and a track panel that draws one lane per group unit with a runner. The static
 * Open call clones the canvas and then fires an open event; the handler resets state, applies the
 * last cached group info, shows the canvas and asks the server for fresh info. Later info comes
 * back as events and flows through ApplyInfo into the status texts, lanes and the phase and CTA
 * labels. An Update loop ticks once a second to redraw time-based labels and to re-request info
 * once a precomputed boundary passes. Sign-up requests are throttled by timestamps that replies
 * clear, and all looping tweens are switched from one place and killed on destroy.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Lobby
{
    /// <summary>
    /// Listens on five event channels: its own race-group events drive opening, closing and data
    /// updates, while club, lobby, shop and wallet events only hide the screen or refresh the shop
    /// dot.
    /// </summary>
    public class CanvasSocietiesRaceGroup : BaseUIController,
        IEventListener<SocietiesRaceGroupEvent>,
        IEventListener<SocietiesEvent>,
        IEventListener<LobbyEvent>,
        IEventListener<SocietiesShopEvent>,
        IEventListener<WalletEvent>
    {
        /// <summary>
        /// Label for the Dev-only button built by CreateForceJoinButton; it goes through
        /// SocietiesRaceGroupDefine.Msg on each access, so it is resolved when the button is built.
        /// </summary>
        private static string ForceJoinLabel => SocietiesRaceGroupDefine.Msg(31873, "強制參賽");
        /// <summary>
        /// Static with a private setter, and set only by ShowCanvas and HideCanvas; the event
        /// handlers check it so replies arriving while the screen is hidden leave the widgets
        /// alone.
        /// </summary>
        public static bool IsOpened { get; private set; }

        /// <summary>
        /// The open event is fired from the callback handed to CloneSocietiesRaceGroup, so it
        /// follows the clone step; track = true sends OpenRaceGroupTrack, which makes the handler
        /// finish on the track panel.
        /// </summary>
        public static void Open(bool track = false) => LobbyCreate.Inst.CloneSocietiesRaceGroup(
            () => SocietiesRaceGroupEvent.Trigger(track
                ? SocietiesRaceGroupEventType.OpenRaceGroupTrack : SocietiesRaceGroupEventType.OpenRaceGroup,
                null, null, null, null));

        /// <summary>
        /// Names given to the shop and track red dots that CreateEntryDot clones from the reward
        /// dot.
        /// </summary>
        private const string ShopDotNode = "img_EntryShopDot";
        private const string TrackDotNode = "img_EntryTrackDot";

        /// <summary>
        /// Entry values must stay in the same order as EntryKeys and
        /// SocietiesRaceGroupDefine.EntryLabels, because InitializeUIClickEvent casts the loop
        /// index to Entry and ApplyStaticTexts uses the same index for labels.
        /// </summary>
        private enum Entry { Track, Season, Reward, Shop }
        private enum Panel { Home, Track }

        /// <summary>
        /// The single lane placed in the prefab; EnsureLanes clones it and names the copies
        /// img_Lane_1, img_Lane_2 and so on.
        /// </summary>
        private const string LaneTemplateName = "img_Lane";
        private const string HomeLogoAssetKey = "01_ui_club_icon_race_special_01";

        /// <summary>
        /// PlaceLane splits the track height into this many equal rows.
        /// </summary>
        private const int LaneSlotCount = 8;
        /// <summary>
        /// Seconds of unscaled time between Update's phase redraws and refetch-deadline checks.
        /// </summary>
        private const float PhaseRefreshInterval = 1f;

        /// <summary>
        /// Suffixes for the btn_Entry and txt_Entry…Label nodes; index i belongs to Entry value i.
        /// </summary>
        private static readonly string[] EntryKeys = { "Track", "Season", "Reward", "Shop" };

        /// <summary>
        /// Hidden once by ApplySlimLayout during InitializeUI.
        /// </summary>
        private static readonly string[] RetiredNodes =
        {
            "txt_HomeRound", "img_HomeWallet",
            "txt_TrackRound", "img_TrackWallet",
            "txt_EntryTrackSub", "txt_EntrySeasonSub", "txt_EntryRewardSub", "txt_EntryShopSub",
            "img_SignupCardTrack",
            "txt_TrackBoxNote", "txt_TrackCtaNote"
        };

        /// <summary>
        /// Given a ButtonScaleEffect by ApplySlimLayout; InitializeUIClickEvent binds the same two
        /// nodes to the member and milestone detail views.
        /// </summary>
        private static readonly string[] TapCardNodes = { "img_MyMeterCard", "img_Milestone" };

        /// <summary>
        /// Forced visible by ApplySlimLayout.
        /// </summary>
        private static readonly string[] TapBadgeNodes = { "img_MemberBadge", "img_MilestoneBadge" };

        /// <summary>
        /// Each of these images gets a frame from SocietiesInfoFrame.Build in InitializeUI; a
        /// missing node is passed on as null.
        /// </summary>
        private static readonly string[] InfoFrameNodes =
        {
            "img_MyRankCard", "img_MyMeterCard", "img_TodayLeftCard", "img_TodayNetCard", "img_TodayContribCard"
        };

        private static readonly Color TextColorInk = new Color32(0x35, 0x35, 0x35, 0xFF);
        private static readonly Color TextColorNegative = new Color32(0xD0, 0x57, 0x4A, 0xFF);
        private const string ForceJoinButtonNode = "btn_TrackForceJoin";
        private const string ForceJoinSpriteSource = "img_MemberBadge";
        private const int ForceJoinFontSize = 30;
        private const int ForceJoinMinFontSize = 18;
        private static readonly Color CtaTextOn = new Color32(0x35, 0x35, 0x35, 0xFF);
        private static readonly Color CtaTextOff = new Color32(0x69, 0x7B, 0x7B, 0xFF);
        private static readonly Color DayTextOn = new Color32(0x39, 0x39, 0x39, 0xFF);
        /// <summary>
        /// Off-state day labels reuse the disabled CTA text colour.
        /// </summary>
        private static readonly Color DayTextOff = CtaTextOff;
        /// <summary>
        /// Min and max anchors are the same point, and the pivot is top-left, so ForceJoinButtonPos
        /// offsets the button's top-left corner from that point and ForceJoinButtonSize is its
        /// absolute size.
        /// </summary>
        private static readonly Vector2 ForceJoinButtonAnchor = new Vector2(0f, 0.0725f);

        private static readonly Vector2 ForceJoinButtonSize = new Vector2(168f, 72f);
        private static readonly Vector2 ForceJoinButtonPos = new Vector2(872f, 190f);

        private static readonly Color ForceJoinButtonColor = new Color32(0xE8, 0x8A, 0x84, 0xFF);

        /// <summary>
        /// Label padding as left, bottom, right, top; CreateForceJoinButton turns z and w into
        /// negative offsetMax values.
        /// </summary>
        private static readonly Vector4 ForceJoinLabelInset = new Vector4(26f, 10f, 26f, 4f);

        /// <summary>
        /// Visible panel; OnClickBack goes from Track to Home and only closes the screen from Home.
        /// </summary>
        private Panel _panel = Panel.Home;
        /// <summary>
        /// Latest applied group info; Update does nothing while it is null.
        /// </summary>
        private SocietiesRaceGroupInfo _info;
        /// <summary>
        /// realtimeSinceStartup seconds of the last auto-sign-up and sign-up sends. float.MinValue
        /// means nothing is pending: the elapsed time is then enormous, so the in-flight checks
        /// read false.
        /// </summary>
        private float _autoSignupSentAt = float.MinValue;
        private float _signupSentAt = float.MinValue;
        /// <summary>
        /// A send counts as in flight for this many seconds unless its reply or failure event
        /// resets the stamp first.
        /// </summary>
        private const float AutoSignupInFlightTimeout = 5f;
        private const float SignupInFlightTimeout = 5f;
        /// <summary>
        /// Home-panel sign-up card; InitializeUI wires its click callbacks to OnClickSignup and
        /// OnClickAutoSignup.
        /// </summary>
        private readonly SocietiesRaceGroupSignupCard _homeCard = new SocietiesRaceGroupSignupCard();
        /// <summary>
        /// Adds up unscaled seconds in Update until PhaseRefreshInterval is reached.
        /// </summary>
        private float _phaseTimer;
        /// <summary>
        /// Server-time deadline in milliseconds for the next automatic info request, from
        /// NextRefetchAt; 0 means none is scheduled.
        /// </summary>
        private long _refetchAt;

        /// <summary>
        /// Added to the chosen boundary so the request goes out 2 s after the day, open or close
        /// time instead of exactly on it.
        /// </summary>
        private const long RefetchSlackMs = 2000L;

        /// <summary>
        /// One day in milliseconds, used to find the next server-local midnight.
        /// </summary>
        private const long DayMs = 86400000L;

        /// <summary>
        /// Lane rows in display order; index 0 wraps the prefab template and EnsureLanes appends
        /// clones, which are later hidden but never removed.
        /// </summary>
        private readonly List<LaneRow> _lanes = new List<LaneRow>();
        /// <summary>
        /// Filled from txt_Day1..3 and img_DayOn1..3; ApplyPhase highlights index Day - 1.
        /// </summary>
        private readonly Text[] _dayTexts = new Text[3];
        private readonly GameObject[] _dayOn = new GameObject[3];

        private GameObject _homePanel;
        private GameObject _trackPanel;
        private GameObject _trackEmpty;
        private GameObject _trackCtaOff;
        private GameObject _phaseOn;
        private RectTransform _milestoneFill;
        private GameObject _entryRewardDot;
        private GameObject _entryShopDot;
        private GameObject _entryTrackDot;

        /// <summary>
        /// Set on entering the track panel; the next ApplyLanes that has at least one unit uses it
        /// up to play the staggered slide-in from zero.
        /// </summary>
        private bool _entryPending;
        /// <summary>
        /// Each runner's slide-in lasts 0.6 s and starts 0.05 s after the lane above; later target
        /// changes slide for 0.3 s.
        /// </summary>
        private const float EntryDuration = 0.6f;
        private const float EntryStagger = 0.05f;
        private const float RetargetDuration = 0.3f;

        /// <summary>
        /// A tail loop travels 16 units to either side of its base x within 0.8 s.
        /// </summary>
        private const float TailDuration = 0.8f;
        private const float TailDrift = 16f;

        /// <summary>
        /// The floor moves one sprite tile every 1.2 s; the own-lane glow fades between alpha 0.15
        /// and 0.7, taking 0.75 s each way.
        /// </summary>
        private const float FloorScrollDuration = 1.2f;
        private const float GlowHalfCycle = 0.75f;
        private const float GlowAlphaMin = 0.15f;
        private const float GlowAlphaMax = 0.7f;

        /// <summary>
        /// Set by InitLaneFloor; _laneFloor stays null when the image or its sprite is missing, and
        /// that turns floor scrolling off.
        /// </summary>
        private RectTransform _laneFloor;
        private float _floorBaseX;
        private float _floorTile;
        private Tween _floorTween;

        /// <summary>
        /// Marks the race shop dot as seen before the shop opens, and reads the club info now so
        /// the OpenShop event, fired once the shop canvas is cloned, carries it with the Race tab
        /// chosen.
        /// </summary>
        public static void OpenRaceShop()
        {
            SocietiesShopRedDot.MarkRaceSeen();
            var info = SocietiesCache.MyInfo;
            LobbyCreate.Inst.CloneSocietiesShop(() =>
                SocietiesShopEvent.Trigger(SocietiesShopEventType.OpenShop, info, null, null, SocietiesShopTab.Race));
        }
        /// <summary>
        /// Server replies (SetGroupInfo, SetSignup, SetAutoSignup, SignupFailed) land here along
        /// with open and close. The sign-up stamps are cleared even while hidden, so a later tap is
        /// not blocked, but widgets change only while IsOpened.
        /// </summary>
        public void OnEventTrigger(SocietiesRaceGroupEvent events)
        {
            switch (events.Type)
            {
                case SocietiesRaceGroupEventType.OpenRaceGroup:
                case SocietiesRaceGroupEventType.OpenRaceGroupTrack:
                    // A fresh open clears any pending auto-sign-up throttle so the toggle works at
                    // once.
                    _autoSignupSentAt = float.MinValue;
                    ApplyStaticTexts();
                    SwitchPanel(Panel.Home);
                    // Cached info fills the screen before the server answers; fresh data is
                    // applied when a SetGroupInfo event arrives.
                    ApplyInfo(SocietiesRaceGroupDefine.LastInfo);
                    ShowCanvas();
                    // The switch to the track comes after ShowCanvas because SwitchPanel only
                    // requests a refresh while IsShow is true; the home path sends the request
                    // itself.
                    if (events.Type == SocietiesRaceGroupEventType.OpenRaceGroupTrack) SwitchPanel(Panel.Track);
                    else ClientSend.Inst.ClubRaceGroupInfo();
                    CanvasSocietiesRaceGroupRound.CheckAutoOpen();
                    break;
                case SocietiesRaceGroupEventType.CloseRaceGroup:
                    HideCanvas();
                    break;
                case SocietiesRaceGroupEventType.Back:
                    if (IsOpened) OnClickBack();
                    break;
                case SocietiesRaceGroupEventType.SetGroupInfo:
                    if (IsOpened) ApplyInfo(events.GroupInfo);
                    break;
                case SocietiesRaceGroupEventType.SignupFailed:
                    // A failed sign-up only releases the throttle; nothing on screen changes.
                    _signupSentAt = float.MinValue;
                    break;
                case SocietiesRaceGroupEventType.SetSignup:
                    _signupSentAt = float.MinValue;
                    if (!IsOpened) break;
                    // SetSignup carries the signed season: newer than current = next-season sign-up.
                    var nextSeason = events.Signup != null && _info != null && events.Signup.SeasonID > _info.SeasonID;
                    // A newer season is recorded as signed before the tip is picked; otherwise the
                    // tip says whether the club joins from a later round of the current season or
                    // from its start.
                    if (nextSeason) SocietiesRaceGroupDefine.MarkNextSeasonSigned(events.Signup.SeasonID);
                    if (nextSeason) ShowTipText(SocietiesRaceGroupDefine.SignupNextSeasonDone.Get());
                    else if (SocietiesRaceGroupDefine.JoinsMidSeason(_info))
                        ShowTipText(SocietiesRaceGroupDefine.SignupMidSeasonDone.Format(_info.JoinFromRound));
                    else ShowTipText(SocietiesRaceGroupDefine.SignupDone.Get());
                    // Info is fetched again because the card's sign-up state comes from the group
                    // info, not from this event.
                    ClientSend.Inst.ClubRaceGroupInfo();
                    break;
                case SocietiesRaceGroupEventType.SetAutoSignup:
                    _autoSignupSentAt = float.MinValue;
                    if (!IsOpened || events.AutoSignup == null) break;
                    // Auto-sign-up is written into the cached info and the card directly, with no
                    // extra request.
                    if (_info != null) _info.AutoSignup = events.AutoSignup.AutoSignup;
                    _homeCard.ApplyAutoSignup(events.AutoSignup.AutoSignup);
                    break;
                default:
                    // Refresh is handled here; any other unlisted type is ignored.
                    if (IsOpened && events.Type == SocietiesRaceGroupEventType.Refresh)
                        RequestRefresh();
                    break;
            }
        }

        public void OnEventTrigger(SocietiesEvent events)
        {
            // Closing the club info view closes this screen too.
            if (events.Type == SocietiesEventType.CloseInfo) HideCanvas();
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            // Any lobby GoTo hides this screen, including the one GoClubRaceGroupFightMatch fires.
            if (events.Type == LobbyEventType.GoTo) HideCanvas();
        }

        public void OnEventTrigger(SocietiesShopEvent events)
        {
            // Shop list loads and shop openings can change the race dot; OpenRaceShop marks it
            // seen before OpenShop fires.
            if (events.Type == SocietiesShopEventType.SetShopList || events.Type == SocietiesShopEventType.OpenShop)
                if (IsOpened) ApplyShopDot();
        }

        public void OnEventTrigger(WalletEvent events)
        {
            // Every wallet event, of any type, re-evaluates the shop dot.
            if (IsOpened) ApplyShopDot();
        }

        public override void ShowCanvas()
        {
            // The logo sprite is applied again on every show, after the base show and the IsOpened
            // flag.
            base.ShowCanvas();
            IsOpened = true;
            ApplyLocalizedSprite("img_HomeLogo", HomeLogoAssetKey);
        }

        public override void HideCanvas()
        {
            base.HideCanvas();
            IsOpened = false;
            // Child race-group windows are closed through their events, each only when its own
            // IsOpened flag says it is up; the pace window is closed unconditionally.
            if (CanvasSocietiesRaceGroupRule.IsOpened)
                SocietiesRaceGroupEvent.Trigger(SocietiesRaceGroupEventType.CloseRule, null, null, null, null);
            if (CanvasSocietiesRaceGroupRound.IsOpened)
                SocietiesRaceGroupSeasonEvent.Trigger(SocietiesRaceGroupSeasonEventType.CloseRound, null, null, null, null, null);
            if (CanvasSocietiesRaceGroupSeason.IsOpened)
                SocietiesRaceGroupSeasonEvent.Trigger(SocietiesRaceGroupSeasonEventType.CloseSeason, null, null, null, null, null);
            if (CanvasSocietiesRaceGroupPrize.IsOpened)
                SocietiesRaceGroupSeasonEvent.Trigger(SocietiesRaceGroupSeasonEventType.ClosePrize, null, null, null, null, null);
            if (CanvasSocietiesRaceGroupTrackDetail.IsOpened)
                SocietiesRaceGroupSeasonEvent.Trigger(SocietiesRaceGroupSeasonEventType.CloseTrackDetail, null, null, null, null, null);
            CanvasClubRaceGroupPace.Close();
        }

        /// <summary>
        /// Finds fixed nodes and builds runtime parts. Order matters: _entryRewardDot must be found
        /// before CreateEntryDot clones it, and the template lane is wrapped and placed before
        /// EnsureLanes clones it.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            _homePanel = Select("HomePanel");
            _trackPanel = Select("TrackPanel");
            _trackEmpty = Select("img_TrackEmpty");
            _trackCtaOff = Select("img_TrackCtaOff");
            _phaseOn = Select("img_PhaseOn");
            // Builds nothing outside the Dev environment.
            CreateForceJoinButton();
            _homeCard.Bind(Select("img_SignupCardHome"));
            _homeCard.OnClickSignup = OnClickSignup;
            _homeCard.OnClickAutoSignup = OnClickAutoSignup;
            for (var i = 0; i < _dayTexts.Length; i++)
            {
                _dayTexts[i] = SelectText($"txt_Day{i + 1}");
                _dayOn[i] = Select($"img_DayOn{i + 1}");
            }
            _milestoneFill = Select("img_MilestoneFill")?.GetComponent<RectTransform>();
            // The stripe tween is registered through RegisterManagedTween like every other looping
            // tween here; a missing art node passes null to FlowStripe.
            RegisterManagedTween(SocietiesRaceGroupUiKit.FlowStripe(Select("img_MilestoneFillArt")?.GetComponent<Image>()));
            _entryRewardDot = Select("img_EntryRewardDot");
            _entryShopDot = CreateEntryDot("btn_EntryShop", ShopDotNode);
            _entryTrackDot = CreateEntryDot("btn_EntryTrack", TrackDotNode);
            ApplySlimLayout();
            for (var i = 0; i < InfoFrameNodes.Length; i++)
                SocietiesInfoFrame.Build(Select(InfoFrameNodes[i])?.GetComponent<Image>());
            var template = Select(LaneTemplateName);
            if (template != null)
            {
                _lanes.Add(BuildLane(template));
                // Index 0 puts the template in the top row of the grid.
                PlaceLane(template, 0);
            }
            InitLaneFloor();
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            BindClick("btn_CloseView", OnClickBack, SoundType.Cancel);
            BindClick("btn_TrackRule", CanvasSocietiesRaceGroupRule.Open);
            BindClick("btn_HomeRule", CanvasSocietiesRaceGroupRule.Open);
            BindClick("btn_TrackCta", OnClickTrackCta);
            BindClick("img_MyMeterCard", CanvasSocietiesRaceGroupTrackDetail.OpenMembers);
            BindClick("img_Milestone", CanvasSocietiesRaceGroupTrackDetail.OpenMilestone);
            // The loop index doubles as the Entry value; entry is declared inside the loop, so
            // each lambda captures its own value instead of the shared i.
            for (var i = 0; i < EntryKeys.Length; i++)
            {
                var entry = (Entry)i;
                BindClick("btn_Entry" + EntryKeys[i], () => OnClickEntry(entry));
            }
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<SocietiesRaceGroupEvent>(this);
            EventMGR.Subscribe<SocietiesEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<SocietiesShopEvent>(this);
            EventMGR.Subscribe<WalletEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<SocietiesRaceGroupEvent>(this);
            EventMGR.UnSubscribe<SocietiesEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<SocietiesShopEvent>(this);
            EventMGR.UnSubscribe<WalletEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // Controllers start hidden, which also resets IsOpened to false.
            HideCanvas();
        }

        protected override void OnDestroy()
        {
            // Tweens hold references to lane transforms, so they are killed before the base
            // destroy.
            KillTrackTweens();
            base.OnDestroy();
        }

        /// <summary>
        /// Works only while shown with info. Each second it first fires a due refetch, clearing the
        /// deadline so it fires once (ApplyInfo sets the next one when data arrives), and then
        /// redraws the day, phase and CTA labels, whose text depends on the server clock.
        /// </summary>
        private void Update()
        {
            if (!IsShow || _info == null) return;
            _phaseTimer += Time.unscaledDeltaTime;
            if (_phaseTimer < PhaseRefreshInterval) return;
            _phaseTimer = 0f;
            if (_refetchAt > 0 && SocietiesRaceGroupDefine.ServerNowMs >= _refetchAt)
            {
                _refetchAt = 0;
                RequestRefresh();
            }
            ApplyPhase();
        }

        private void OnClickBack()
        {
            // Back from the track returns to home; a second back closes the screen.
            if (_panel == Panel.Track) { SwitchPanel(Panel.Home); return; }
            HideCanvas();
        }

        #region Panels

        /// <summary>
        /// Leaving the track stops its loops through RefreshTrackLoops, because _panel is no longer
        /// Track.
        /// </summary>
        private void SwitchPanel(Panel panel)
        {
            _panel = panel;
            SetActive(_homePanel, panel == Panel.Home);
            SetActive(_trackPanel, panel == Panel.Track);
            // Re-entry carries no new event; poll so a reopened track never shows frozen meters.
            if (panel == Panel.Track && IsShow) RequestRefresh();
            // Entering the track arms the slide-in and redraws lanes from the cached info; if that
            // info has no units the flag stays set until data with units arrives.
            if (panel == Panel.Track) { _entryPending = true; ApplyLanes(_info); }
            else RefreshTrackLoops();
        }

        /// <summary>
        /// Every info request goes through this single server call.
        /// </summary>
        private void RequestRefresh()
        {
            ClientSend.Inst.ClubRaceGroupInfo();
        }
        #endregion

        #region Apply

        /// <summary>
        /// Fills labels that do not depend on group info; runs on every open. The four entry labels
        /// are fitted together so they stay on one line at one shared size.
        /// </summary>
        private void ApplyStaticTexts()
        {
            this.SetText("txt_HomeTitle", SocietiesRaceGroupDefine.Title.Get());
            var entryLabels = new Text[EntryKeys.Length];
            for (var i = 0; i < EntryKeys.Length; i++)
            {
                entryLabels[i] = SelectText("txt_Entry" + EntryKeys[i] + "Label");
                SetText(entryLabels[i], SocietiesRaceGroupDefine.EntryLabels[i].Get());
            }
            SocietiesRaceGroupUiKit.FitOneLineSameSize(entryLabels);
            var trackTitle = SelectText("txt_TrackTitle");
            SetText(trackTitle, SocietiesRaceGroupDefine.TrackTitle.Get());
            SocietiesRaceGroupUiKit.FitOneLine(trackTitle);
            this.SetText("txt_TrackBoxTitle", SocietiesRaceGroupDefine.TrackBoxTitle.Get());
            this.SetText("txt_TrackBoxTotal", SocietiesRaceGroupDefine.TrackBoxTotal.Get());
            this.SetText("txt_MyRankHead", SocietiesRaceGroupDefine.MyRankHead.Get());
            this.SetText("txt_MyRoundMHead", SocietiesRaceGroupDefine.MyRoundMHead.Get());
            this.SetText("txt_TodayLeftHead", SocietiesRaceGroupDefine.RoundLeft.Get());
            this.SetText("txt_TodayNetHead", SocietiesRaceGroupDefine.RoundNet.Get());
            this.SetText("txt_TodayContribHead", SocietiesRaceGroupDefine.RoundContrib.Get());
            this.SetText("txt_MilestoneHead", SocietiesRaceGroupDefine.NextMilestone.Get());
            this.SetText("txt_MemberBadge", SocietiesRaceGroupDefine.MemberBadge.Get());
            this.SetText("txt_MilestoneBadge", SocietiesRaceGroupDefine.MilestoneBadge.Get());
            this.SetText("txt_TrackEmpty", SocietiesRaceGroupDefine.EmptyGroup.Get());
            for (var i = 0; i < _dayTexts.Length; i++)
                SetText(_dayTexts[i], SocietiesRaceGroupDefine.DayLabel.Format(i + 1));
        }

        /// <summary>
        /// Single entry point for new info, null included; each step below copes with null, and the
        /// refetch deadline is worked out last from the same info.
        /// </summary>
        private void ApplyInfo(SocietiesRaceGroupInfo info)
        {
            _info = info;
            SetActive(_entryRewardDot, false);
            ApplyShopDot();
            _homeCard.Apply(info);
            ApplyMyStatus(info);
            ApplyLanes(info);
            ApplyPhase();
            _refetchAt = NextRefetchAt(info);
        }

        /// <summary>
        /// Picks the earliest future moment that can change the screen: the next server-local
        /// midnight, the open or close time if still ahead, and on non-race days the next race
        /// opening, then adds the slack. Returns 0, meaning no deadline, for null info or a clock
        /// that is not yet known.
        /// </summary>
        private static long NextRefetchAt(SocietiesRaceGroupInfo info)
        {
            var now = SocietiesRaceGroupDefine.ServerNowMs;
            if (info == null || now <= 0) return 0;
            var pacific = (long)SocietiesBossDefine.ServerUtcOffset.TotalMilliseconds;
            // With an offset of -28,800,000 ms and now = 100,000,000: 71,200,000 / 86,400,000 = 0
            // in integer division, plus one day minus the offset gives 115,200,000; with no
            // earlier open or close time the result is 115,202,000.
            var nextMidnight = (now + pacific) / DayMs * DayMs + DayMs - pacific;
            var nextBoundary = nextMidnight;
            // Open and close times count only when they are still ahead of now and earlier than
            // the current candidate.
            if (info.OpenAt > now && info.OpenAt < nextBoundary) nextBoundary = info.OpenAt;
            if (info.CloseAt > now && info.CloseAt < nextBoundary) nextBoundary = info.CloseAt;
            if (!SocietiesRaceGroupDefine.IsRaceDay(info))
            {
                var tick = SocietiesRaceGroupDefine.NextRaceOpenAt(now);
                if (tick > now && tick < nextBoundary) nextBoundary = tick;
            }
            return nextBoundary + RefetchSlackMs;
        }

        /// <summary>
        /// Rank shows the none text unless the club has a group and a positive rank, and uses the
        /// tie format when another unit shares that rank; the lead or behind text is blank without
        /// a group or with zero distance.
        /// </summary>
        private void ApplyMyStatus(SocietiesRaceGroupInfo info)
        {
            var hasGroup = info != null && info.Group != null && info.Group.Count > 0;
            var rank = SocietiesRaceGroupDefine.MyRankNone.Get();
            if (hasGroup && info.MyRank > 0)
            {
                rank = (IsTied(info.Group, info.MyRank) ? SocietiesRaceGroupDefine.MyRankTie : SocietiesRaceGroupDefine.MyRank)
                    .Format(info.MyRank);
            }
            this.SetText("txt_MyRank", rank);
            this.SetText("txt_MyRoundM", SocietiesRaceGroupDefine.Meters(info?.MyRoundM ?? 0));
            this.SetText("txt_LeadBehind", hasGroup && info.LeadBehindM > 0
                ? SocietiesRaceGroupDefine.LeadBehind.Get() + " " + SocietiesRaceGroupDefine.Meters(info.LeadBehindM)
                : string.Empty);
            this.SetText("txt_TodayLeft", $"{SocietiesRaceGroupDefine.MyRunsLeft(info)}/{SocietiesRaceGroupDefine.RoundRunCount}");
            var net = info?.RoundNetM ?? 0;
            var netLabel = SelectText("txt_TodayNet");
            SetText(netLabel, SocietiesRaceGroupDefine.Meters(net, signed: true));
            // Negative net distance is red; zero or positive uses the ink colour.
            if (netLabel != null) netLabel.color = net < 0 ? TextColorNegative : TextColorInk;
            this.SetText("txt_TodayContrib", SocietiesRaceGroupDefine.Meters(info?.RoundContribM ?? 0));
            var nextMilestone = info?.NextMilestoneM ?? 0;
            var roundMForCard = info?.MyRoundM ?? 0;
            this.SetText("txt_MilestoneProg", nextMilestone > 0
                ? SocietiesRaceGroupDefine.Meters(roundMForCard) + " / " + SocietiesRaceGroupDefine.Meters(nextMilestone)
                : SocietiesRaceGroupDefine.MilestoneDone.Get());
            // The fill's anchorMax x is the bar width: 300 m toward a 1200 m milestone gives 0.25;
            // past the milestone it clamps to 1, and with no next milestone (0) the bar is full
            // and the done text shows.
            var milestonePct = nextMilestone > 0
                ? Mathf.Clamp01((float)roundMForCard / nextMilestone) : 1f;
            if (_milestoneFill != null) _milestoneFill.anchorMax = new Vector2(milestonePct, 1f);
        }

        /// <summary>
        /// Draws one lane per unit in the order of info.Group. Runners sit at a fraction of the
        /// leader's round distance: with the leader at 2000 m, a unit at 500 m sits at 0.25, and
        /// when nobody has run yet every runner stays at 0.
        /// </summary>
        private void ApplyLanes(SocietiesRaceGroupInfo info)
        {
            var group = info?.Group;
            var count = group?.Count ?? 0;
            SetActive(_trackEmpty, count == 0);
            // Without the template lane there is nothing to clone, so only the empty-group image
            // is updated.
            if (_lanes.Count == 0) return;
            EnsureLanes(count);
            // The farthest unit this round leads; runners are placed relative to it.
            var topRoundM = 0L;
            if (group != null)
                for (var i = 0; i < count; i++)
                    if (group[i] != null && group[i].RoundM > topRoundM) topRoundM = group[i].RoundM;
            // The slide-in plays at most once per entry to the track, and only when there is a
            // unit to show.
            var entry = _entryPending && _panel == Panel.Track && count > 0;
            if (entry) _entryPending = false;
            for (var i = 0; i < _lanes.Count; i++)
            {
                var lane = _lanes[i];
                // Lanes left over from a bigger earlier group, and lanes for null units, are
                // hidden, not destroyed.
                var used = i < count && group[i] != null;
                lane.Root.SetActive(used);
                if (!used) continue;
                var unit = group[i];
                // Tied ranks are shown as "=3".
                SetText(lane.Rank, IsTied(group, unit.Rank) ? $"={unit.Rank}" : unit.Rank.ToString());
                SetText(lane.Name, SocietiesRaceGroupDefine.UnitName(unit));
                SetText(lane.Meters, SocietiesRaceGroupDefine.Meters(unit.RoundM));
                SetActive(lane.PlateMine, unit.IsMine);
                SetActive(lane.PlateNpc, !unit.IsMine && unit.IsNPC);
                lane.Flag?.Apply(SocietiesFlagDefine.IndexOf(SocietiesRaceGroupDefine.UnitBadge(unit)));
                // HasMeters and IsMine are cached on the lane for RefreshTrackLoops, which runs
                // after this loop.
                lane.HasMeters = unit.RoundM > 0;
                lane.IsMine = unit.IsMine;
                MoveRunner(lane, topRoundM > 0 ? Mathf.Clamp01((float)unit.RoundM / topRoundM) : 0f, entry, i);
            }
            RefreshTrackLoops();
        }

        /// <summary>
        /// True as soon as a second non-null unit with the same rank turns up; ranks of 0 or less
        /// are never tied. For ranks 1, 3, 3 and rank 3, the second 3 makes n = 2 and returns true.
        /// </summary>
        private static bool IsTied(List<SocietiesRaceGroupUnit> group, int rank)
        {
            if (group == null || rank <= 0) return false;
            var n = 0;
            for (var i = 0; i < group.Count; i++)
                if (group[i] != null && group[i].Rank == rank && ++n > 1) return true;
            return false;
        }

        /// <summary>
        /// Redraws everything that depends on time: the day highlights, the phase line, the track
        /// dot and the track CTA.
        /// </summary>
        private void ApplyPhase()
        {
            var info = _info;
            var now = SocietiesRaceGroupDefine.ServerNowMs;
            for (var i = 0; i < _dayOn.Length; i++)
            {
                var on = info != null && info.Day == i + 1;
                SetActive(_dayOn[i], on);
                if (_dayTexts[i] != null)
                    _dayTexts[i].color = on ? DayTextOn : DayTextOff;
            }
            var registered = info != null && info.SignupState == SocietiesRaceGroupSignupState.Registered;
            var isRaceDay = SocietiesRaceGroupDefine.IsRaceDay(info);
            var open = SocietiesRaceGroupDefine.IsRaceOpen(info, now);
            var blocked = SocietiesRaceGroupDefine.IsRosterBlocked(info);
            string phase;
            // Phase is picked in order: unregistered, not a race day, open, before opening, else
            // ended or settling with the close time. Open minutes round up with a floor of 1:
            // 90,000 ms left gives 1.5, shown as 2, and 10,000 ms left still shows 1.
            if (!registered) phase = SocietiesRaceGroupDefine.PhaseUnregistered.Get();
            else if (!isRaceDay) phase = NotRaceDayPhase(now);
            else if (open) phase = SocietiesRaceGroupDefine.PhaseOpen.Format(Mathf.Max(1, Mathf.CeilToInt((info.CloseAt - now) / 60000f)));
            else if (!info.IsSettling && now < info.OpenAt) phase = TimeLabel(SocietiesRaceGroupDefine.PhaseBeforeOpen, info.OpenAt);
            else phase = TimeLabel(SocietiesRaceGroupDefine.PhaseEnded, info.CloseAt);
            if (info != null && info.Round > 0) phase = SocietiesRaceGroupDefine.PhaseWithRound.Format(info.Round, phase);
            this.SetText("txt_Phase", phase);
            SetActive(_phaseOn, open);
            // The track entry dot is re-evaluated every tick, so it can change with time as well
            // as with new info.
            SetActive(_entryTrackDot, SocietiesRaceGroupDefine.HasRunsLeftDot(info));
            var runsLeft = SocietiesRaceGroupDefine.MyRunsLeft(info);
            string cta;
            if (!registered) cta = SocietiesRaceGroupDefine.CtaUnregistered.Get();
            else if (blocked) cta = SocietiesRaceGroupDefine.CtaNotInRoster.Get();
            else if (!open) cta = SocietiesRaceGroupDefine.CtaClosedText(info, now);
            else if (runsLeft <= 0) cta = SocietiesRaceGroupDefine.CtaNoRuns.Get();
            else cta = SocietiesRaceGroupDefine.CtaPlay.Format(runsLeft);
            // Enabled only when all four conditions hold; every other case gets the off overlay
            // and grey text, and OnClickTrackCta checks again and gives the reason as a tip.
            var ctaEnabled = registered && !blocked && open && runsLeft > 0;
            this.SetText("txt_TrackCta", cta);
            SetActive(_trackCtaOff, !ctaEnabled);
            var ctaLabel = SelectText("txt_TrackCta");
            if (ctaLabel != null) ctaLabel.color = ctaEnabled ? CtaTextOn : CtaTextOff;
        }

        /// <summary>Off race days, counts down to the next race opening; falls back to the rest-day text.</summary>
        private static string NotRaceDayPhase(long now)
        {
            // An empty countdown, or a next opening that is not in the future, falls back to the
            // rest-day text.
            var tick = SocietiesRaceGroupDefine.NextRaceOpenAt(now);
            var text = tick > now ? SocietiesBossDefine.CountdownText(tick - now) : string.Empty;
            return string.IsNullOrEmpty(text) ? SocietiesRaceGroupDefine.PhaseNotRaceGroupDay.Get() : text;
        }

        /// <summary>
        /// Formats a server time in milliseconds as local HH:mm inside the given text.
        /// </summary>
        private static string TimeLabel(SocietiesRaceGroupDefine.Txt format, long ms)
            => format.Format(SocietiesRaceGroupDefine.ToLocal(ms).ToString("HH:mm"));

        /// <summary>
        /// A zero target, or a new target while nothing is sliding, snaps the runner. The entry
        /// case resets to 0 and slides with a delay of order × 0.05 s, so lane 3 waits 0.15 s.
        /// Otherwise a slide toward a different target is replaced by a 0.3 s slide from the
        /// current spot.
        /// </summary>
        private void MoveRunner(LaneRow lane, float pct, bool entry, int order)
        {
            if (lane.Runner == null) return;
            var free = lane.RunnerTween == null || !lane.RunnerTween.IsActive();
            // Same target while a slide is playing: keep it running instead of restarting.
            if (!entry && !free && Mathf.Approximately(lane.TargetPct, pct)) return;
            lane.RunnerTween?.Kill();
            lane.RunnerTween = null;
            lane.TargetPct = pct;
            var runner = lane.Runner;
            if (pct <= 0f || (!entry && free)) { SetRunnerPct(runner, pct); return; }

            if (entry) SetRunnerPct(runner, 0f);
            // SetUpdate(true) runs on unscaled time, like every other tween in this class.
            lane.RunnerTween = DOTween.To(() => runner.anchorMin.x, x => SetRunnerPct(runner, x),
                    pct, entry ? EntryDuration : RetargetDuration)
                .SetDelay(entry ? order * EntryStagger : 0f)
                .SetEase(Ease.OutCubic).SetUpdate(true);
            RegisterManagedTween(lane.RunnerTween);
        }

        /// <summary>
        /// Anchors and pivot move together, so at 0 the runner's left edge sits at the lane start
        /// and at 1 its right edge sits at the lane end, keeping it inside the lane for any
        /// fraction.
        /// </summary>
        private static void SetRunnerPct(RectTransform runner, float pct)
        {
            runner.anchorMin = new Vector2(pct, runner.anchorMin.y);
            runner.anchorMax = new Vector2(pct, runner.anchorMax.y);
            runner.pivot = new Vector2(pct, runner.pivot.y);
            runner.anchoredPosition = new Vector2(0f, runner.anchoredPosition.y);
        }
        #endregion

        #region Track loops

        /// <summary>Track loop layer: floor scroll, tail pulse and the glow on the own lane.</summary>
        private void RefreshTrackLoops()
        {
            // The floor scrolls only on the track panel with a non-empty group that is not
            // settling; tails show for visible lanes with distance and animate only while the
            // floor scrolls; the glow marks the own lane on the track panel.
            var onTrack = _panel == Panel.Track;
            var scroll = onTrack && _info != null && (_info.Group?.Count ?? 0) > 0 && !_info.IsSettling;
            SetFloorScroll(scroll);
            for (var i = 0; i < _lanes.Count; i++)
            {
                var lane = _lanes[i];
                var shown = lane.Root != null && lane.Root.activeSelf;
                SetTail(lane, shown && lane.HasMeters, animate: scroll);
                SetGlow(lane, onTrack && shown && lane.IsMine);
            }
        }

        /// <summary>
        /// A loop that should keep running is left alone. Otherwise the tail is reset to its base x
        /// at full alpha and shown or hidden; when animating, it loops from base + 16 to base - 16
        /// in 0.8 s, fading in over the first 0.4 s and out over the last 0.4 s.
        /// </summary>
        private void SetTail(LaneRow lane, bool visible, bool animate)
        {
            if (lane.Tail == null) return;
            var running = lane.TailTween != null && lane.TailTween.IsActive();
            if (visible && animate && running) return;
            lane.TailTween?.Kill();
            lane.TailTween = null;
            var tail = lane.Tail;
            var group = lane.TailGroup;
            tail.anchoredPosition = new Vector2(lane.TailBaseX, tail.anchoredPosition.y);
            group.alpha = 1f;
            SetActive(tail.gameObject, visible);
            if (!visible || !animate) return;

            tail.anchoredPosition = new Vector2(lane.TailBaseX + TailDrift, tail.anchoredPosition.y);
            group.alpha = 0f;
            const float hold = 0.4f;
            lane.TailTween = DOTween.Sequence()
                .Insert(0f, tail.DOAnchorPosX(lane.TailBaseX - TailDrift, TailDuration).SetEase(Ease.Linear))
                .Insert(0f, group.DOFade(1f, hold).SetEase(Ease.OutSine))
                .Insert(TailDuration - hold, group.DOFade(0f, hold).SetEase(Ease.InSine))
                .SetLoops(-1).SetUpdate(true);
            RegisterManagedTween(lane.TailTween);
        }

        /// <summary>
        /// Same keep-if-running rule as SetTail; a start resets alpha to the minimum and yoyos to
        /// the maximum and back, so one full pulse takes 1.5 s.
        /// </summary>
        private void SetGlow(LaneRow lane, bool on)
        {
            if (lane.Glow == null) return;
            var running = lane.GlowTween != null && lane.GlowTween.IsActive();
            if (on && running) return;
            lane.GlowTween?.Kill();
            lane.GlowTween = null;
            SetActive(lane.Glow.gameObject, on);
            if (!on) return;
            var color = lane.Glow.color;
            color.a = GlowAlphaMin;
            lane.Glow.color = color;
            lane.GlowTween = lane.Glow.DOFade(GlowAlphaMax, GlowHalfCycle)
                .SetEase(Ease.InOutSine).SetLoops(-1, LoopType.Yoyo).SetUpdate(true);
            RegisterManagedTween(lane.GlowTween);
        }

        /// <summary>
        /// Tile width in local units is the sprite's pixel width divided by pixelsPerUnit; widening
        /// the right edge by one tile lets the floor slide left by exactly one tile and restart
        /// without a visible jump.
        /// </summary>
        private void InitLaneFloor()
        {
            var image = Select("img_LaneFloor")?.GetComponent<Image>();
            if (image == null || image.sprite == null) return;
            _laneFloor = image.rectTransform;
            _floorTile = image.sprite.rect.width / image.pixelsPerUnit;
            _laneFloor.offsetMax = new Vector2(_floorTile, _laneFloor.offsetMax.y);
            _floorBaseX = _laneFloor.anchoredPosition.x;
        }

        /// <summary>
        /// Acts only when the wanted state differs from the running one, so repeated calls from
        /// RefreshTrackLoops never restart the loop; stopping snaps the floor back to its base x.
        /// </summary>
        private void SetFloorScroll(bool on)
        {
            if (_laneFloor == null) return;
            var running = _floorTween != null && _floorTween.IsActive();
            if (on == running) return;
            _floorTween?.Kill();
            _floorTween = null;
            _laneFloor.anchoredPosition = new Vector2(_floorBaseX, _laneFloor.anchoredPosition.y);
            if (!on) return;
            _floorTween = _laneFloor
                .DOAnchorPosX(_floorBaseX - _floorTile, FloorScrollDuration)
                .SetEase(Ease.Linear).SetLoops(-1, LoopType.Restart).SetUpdate(true);
            RegisterManagedTween(_floorTween);
        }

        /// <summary>
        /// The lane fields still hold the killed tweens afterwards; IsActive reports those as
        /// stopped.
        /// </summary>
        private void KillTrackTweens()
        {
            _floorTween?.Kill();
            _floorTween = null;
            for (var i = 0; i < _lanes.Count; i++)
            {
                var lane = _lanes[i];
                lane.RunnerTween?.Kill();
                lane.TailTween?.Kill();
                lane.GlowTween?.Kill();
            }
        }

        private void OnClickEntry(Entry entry)
        {
            switch (entry)
            {
                case Entry.Track:
                    SwitchPanel(Panel.Track);
                    break;
                case Entry.Season:
                    CanvasSocietiesRaceGroupSeason.Open();
                    break;
                case Entry.Reward:
                    CanvasSocietiesRaceGroupPrize.Open();
                    break;
                case Entry.Shop:
                    OpenRaceShop();
                    break;
            }
        }

        /// <summary>
        /// Runs once from InitializeUI, before the info frames and lanes are built.
        /// </summary>
        private void ApplySlimLayout()
        {
            foreach (var node in RetiredNodes) SetActive(Select(node), false);
            foreach (var node in TapBadgeNodes) SetActive(Select(node), true);
            foreach (var node in TapCardNodes)
            {
                var go = Select(node);
                if (go == null) continue;
                go.GetOrAddComponent<ButtonScaleEffect>();
            }
        }

        /// <summary>
        /// Copies the reward dot under another entry button, starting hidden. Returns null when the
        /// reward dot or button is missing, and SetActive ignores null, so updates to that dot do
        /// nothing.
        /// </summary>
        private GameObject CreateEntryDot(string entryNode, string dotName)
        {
            var entry = Select(entryNode);
            if (_entryRewardDot == null || entry == null) return null;
            var dot = Instantiate(_entryRewardDot, entry.transform, false);
            dot.name = dotName;
            dot.SetActive(false);
            return dot;
        }

        /// <summary>
        /// The shop dot state comes entirely from SocietiesShopRedDot.HasRaceDot.
        /// </summary>
        private void ApplyShopDot() =>
            SetActive(_entryShopDot, SocietiesShopRedDot.HasRaceDot());
        #endregion

        #region Small helpers
        /// <summary>
        /// Skips the registration, roster, open-window and runs-left checks that OnClickTrackCta
        /// makes, keeping only the three-character minimum, and passes true as the last argument to
        /// the pace window where the normal CTA passes false.
        /// </summary>
        private void OnClickForceJoin()
        {
            if (CacheData.Inst.CharacterListInfo.Characters.Count < 3)
                { TipEvent.Trigger(TipEventType.Fade, SocietiesRaceGroupDefine.NotEnoughCharacters.Format(3)); return; }
            CanvasClubRaceGroupPace.Open(_ => GoClubRaceGroupFightMatch(), null, true);
        }

        /// <summary>
        /// Each failed check shows a tip and stops; only when all pass does the pace window open,
        /// and its callback starts the match.
        /// </summary>
        private void OnClickTrackCta()
        {
            // The checks run in the same order as the CTA text: registration, roster, open window,
            // runs left, then character count.
            if (_info == null || _info.SignupState != SocietiesRaceGroupSignupState.Registered)
                { ShowTipText(SocietiesRaceGroupDefine.CtaUnregistered.Get()); return; }
            if (_info != null && _info.SignupState == SocietiesRaceGroupSignupState.Registered
                && SocietiesRaceGroupDefine.IsRosterBlocked(_info))
                { ShowTipText(SocietiesRaceGroupDefine.CtaNotInRoster.Get()); return; }
            // The closed reason is worked out for the server time of the tap, which may differ
            // from the CTA text drawn at the last tick.
            if (_info != null && !SocietiesRaceGroupDefine.IsRaceOpen(_info, SocietiesRaceGroupDefine.ServerNowMs))
                { ShowTipText(SocietiesRaceGroupDefine.ClosedReason(_info, SocietiesRaceGroupDefine.ServerNowMs)); return; }
            if (_info != null && SocietiesRaceGroupDefine.MyRunsLeft(_info) <= 0)
                { ShowTipText(SocietiesRaceGroupDefine.CtaNoRuns.Get()); return; }
            if (CacheData.Inst.CharacterListInfo.Characters.Count < 3)
                { TipEvent.Trigger(TipEventType.Fade, SocietiesRaceGroupDefine.NotEnoughCharacters.Format(3)); return; }
            CanvasClubRaceGroupPace.Open(_ => GoClubRaceGroupFightMatch(), null, false);
        }

        /// <summary>
        /// Puts a runtime button beside the main CTA under the same parent. It borrows the member
        /// badge sprite and the CTA label's font and material when those nodes exist, and fits its
        /// label between 18 and 30 points inside the padded rect.
        /// </summary>
        private void CreateForceJoinButton()
        {
            if (StaticData.Inst.Environment != global::Utility.Environment.Dev) return;
            var source = Select("btn_TrackCta");
            if (source == null) return; // 主按鈕消失時不新生孤兒鈕

            var button = new GameObject(ForceJoinButtonNode,
                typeof(RectTransform), typeof(Image));
            button.transform.SetParent(source.transform.parent, false);
            var rect = button.GetComponent<RectTransform>();
            rect.anchorMin = ForceJoinButtonAnchor;
            rect.anchorMax = ForceJoinButtonAnchor;
            rect.pivot = new Vector2(0f, 1f);
            rect.sizeDelta = ForceJoinButtonSize;
            rect.anchoredPosition = ForceJoinButtonPos;
            var image = button.GetComponent<Image>();
            var spriteSource = Select(ForceJoinSpriteSource)?.GetComponent<Image>();
            if (spriteSource != null) image.sprite = spriteSource.sprite;
            image.color = ForceJoinButtonColor;

            var textGo = new GameObject("txt_" + ForceJoinButtonNode,
                typeof(RectTransform), typeof(Text));
            textGo.transform.SetParent(button.transform, false);
            var textRect = textGo.GetComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = new Vector2(ForceJoinLabelInset.x, ForceJoinLabelInset.y);
            textRect.offsetMax = new Vector2(-ForceJoinLabelInset.z, -ForceJoinLabelInset.w);
            var text = textGo.GetComponent<Text>();
            var referenceText = SelectText("txt_TrackCta");
            if (referenceText != null)
            {
                text.font = referenceText.font;
                text.material = referenceText.material;
            }
            text.fontSize = ForceJoinFontSize;
            text.resizeTextForBestFit = true;
            text.resizeTextMinSize = ForceJoinMinFontSize;
            text.resizeTextMaxSize = ForceJoinFontSize;
            text.alignment = TextAnchor.MiddleCenter;
            text.alignByGeometry = true;
            text.color = CtaTextOn;
            // The label ignores raycasts so taps reach the button's image.
            text.raycastTarget = false;
            text.text = ForceJoinLabel;

            var clickEvent = button.GetOrAddComponent<ClickEventWithSound>();
            clickEvent.SoundType = SoundType.ButtonClick;
            clickEvent.OnClickCall = OnClickForceJoin;
            button.GetOrAddComponent<ButtonScaleEffect>();
        }

        /// <summary>
        /// Flags the match as started from this screen and shows the waiting overlay; once the
        /// match UI is ready it ends the wait, sends SetRobot with false and fires the lobby GoTo,
        /// which also hides this canvas.
        /// </summary>
        private static void GoClubRaceGroupFightMatch()
        {
            CacheData.Inst.RaceGroupMatchFromSocieties = true;
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            UICreationService.Inst.OpenClubRaceGroupFightMatch(() =>
            {
                WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                ClubRaceGroupMatchEvent.Trigger(ClubRaceGroupMatchEventType.SetRobot, null, null, null, false);
                LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.ClubRaceGroupFightMatch);
            });
        }

        /// <summary>
        /// Only a managing member can sign up, and not again once next season is signed; a pending
        /// request blocks repeated taps.
        /// </summary>
        private void OnClickSignup()
        {
            if (_info == null || !_info.CanManage || SocietiesRaceGroupDefine.IsNextSeasonSigned(_info)) return;
            if (IsSignupInFlight) return;
            SignupFlowAsync().Forget();
        }

        /// <summary>Asks for confirmation before sending the sign-up; the prompt depends on whether it joins next season or mid-season.</summary>
        private async UniTaskVoid SignupFlowAsync()
        {
            var messageBox = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>();
            if (messageBox == null) return;
            var prompt = SocietiesRaceGroupDefine.JoinsNextSeason(_info) ? SocietiesRaceGroupDefine.SignupConfirmNextSeason.Get()
                : SocietiesRaceGroupDefine.JoinsMidSeason(_info) ? SocietiesRaceGroupDefine.SignupConfirmMidSeason.Format(_info.JoinFromRound)
                : SocietiesRaceGroupDefine.SignupConfirm.Get();
            var confirmed = await messageBox.ShowSubmitWindowResult("", prompt,
                LocalizationMGR.Inst.GetLocalizedString("14"), LocalizationMGR.Inst.GetLocalizedString("71"),
                true) == MessageBox.BoxResult.Confirm;
            // The dialog awaits the player, so everything is checked again afterwards: the screen
            // may be hidden or new info applied meanwhile, and the state must now be Unregistered.
            // The stamp is set just before sending, so taps within 5 s are ignored unless a reply
            // clears it.
            if (!confirmed || !IsShow) return;
            if (_info == null || !_info.CanManage || _info.SignupState != SocietiesRaceGroupSignupState.Unregistered
                || SocietiesRaceGroupDefine.IsNextSeasonSigned(_info)) return;
            if (IsSignupInFlight) return;
            _signupSentAt = Time.realtimeSinceStartup;
            ClientSend.Inst.ClubRaceGroupSignup();
        }

        /// <summary>
        /// Seconds since the last send, compared with the timeout.
        /// </summary>
        private bool IsSignupInFlight => Time.realtimeSinceStartup - _signupSentAt < SignupInFlightTimeout;
        private bool IsAutoSignupInFlight => Time.realtimeSinceStartup - _autoSignupSentAt < AutoSignupInFlightTimeout;

        /// <summary>
        /// Non-managers get a tip; the toggle value is sent as given, and the cached info changes
        /// only when SetAutoSignup comes back.
        /// </summary>
        private void OnClickAutoSignup(bool enable)
        {
            if (_info == null) return;
            if (!_info.CanManage) { ShowTipText(SocietiesRaceGroupDefine.NoManagePower.Get()); return; }
            if (IsAutoSignupInFlight) return;
            _autoSignupSentAt = Time.realtimeSinceStartup;
            ClientSend.Inst.ClubRaceGroupAutoSignup(enable);
        }

        /// <summary>
        /// Grows the list to at least count by cloning lane 0 into the same parent and never
        /// shrinks it. The base tail x is copied from lane 0, because the clone's tail may be
        /// caught mid-drift by a running tail loop.
        /// </summary>
        private void EnsureLanes(int count)
        {
            var template = _lanes[0].Root;
            while (_lanes.Count < count)
            {
                var go = Instantiate(template, template.transform.parent, false);
                go.name = $"{LaneTemplateName}_{_lanes.Count}";
                PlaceLane(go, _lanes.Count);
                var lane = BuildLane(go);
                lane.TailBaseX = _lanes[0].TailBaseX;
                _lanes.Add(lane);
            }
        }

        /// <summary>
        /// Stacks rows from the top: row i spans 1 - (i + 1) / 8 to 1 - i / 8 of the parent height,
        /// so row 0 covers 0.875 to 1 and row 2 covers 0.625 to 0.75; offsets are zeroed so the
        /// anchors alone set the size.
        /// </summary>
        private static void PlaceLane(GameObject lane, int index)
        {
            var rect = lane.transform as RectTransform;
            if (rect == null) return;
            rect.anchorMin = new Vector2(0f, 1f - (index + 1) / (float)LaneSlotCount);
            rect.anchorMax = new Vector2(1f, 1f - index / (float)LaneSlotCount);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Looks up each part by name anywhere under the root; missing parts stay null and the lane
        /// code skips them. A CanvasGroup is added to the tail when absent, because the tail loop
        /// fades its alpha.
        /// </summary>
        private static LaneRow BuildLane(GameObject root)
        {
            var t = root.transform;
            var flag = new SocietiesFlagImage();
            flag.Bind(
                FindDeep(t, "img_LaneFlag")?.GetComponent<Image>(),
                FindDeep(t, "txt_LaneFlag")?.GetComponent<Text>());
            var tail = FindDeep(t, "img_RunnerTail")?.GetComponent<RectTransform>();
            CanvasGroup tailGroup = null;
            if (tail != null)
            {
                tailGroup = tail.GetComponent<CanvasGroup>();
                if (tailGroup == null) tailGroup = tail.gameObject.AddComponent<CanvasGroup>();
            }
            return new LaneRow
            {
                Root = root,
                Rank = FindDeep(t, "txt_LaneRank")?.GetComponent<Text>(),
                Runner = FindDeep(t, "Runner")?.GetComponent<RectTransform>(),
                PlateMine = FindDeep(t, "img_PlateMine"),
                PlateNpc = FindDeep(t, "img_PlateNpc"),
                Flag = flag,
                Name = FindDeep(t, "txt_LaneName")?.GetComponent<Text>(),
                Meters = FindDeep(t, "txt_LaneM")?.GetComponent<Text>(),
                Tail = tail,
                TailGroup = tailGroup,
                TailBaseX = tail != null ? tail.anchoredPosition.x : 0f,
                Glow = FindDeep(t, "img_PlateMineGlow")?.GetComponent<Image>()
            };
        }

        /// <summary>
        /// Depth-first: checks the node itself before its children and returns the first match in
        /// child order.
        /// </summary>
        private static GameObject FindDeep(Transform root, string name)
        {
            if (root == null) return null;
            if (root.name == name) return root.gameObject;
            for (var i = 0; i < root.childCount; i++)
            {
                var hit = FindDeep(root.GetChild(i), name);
                if (hit != null) return hit;
            }
            return null;
        }

        private GameObject Select(string node) => Utilities.Select(RootTransformCache, transform, node);

        private Text SelectText(string node) => Select(node)?.GetComponent<Text>();

        private void SetText(string node, string value) => SetText(SelectText(node), value);

        /// <summary>
        /// Null text becomes empty; a missing label is ignored.
        /// </summary>
        private static void SetText(Text target, string value)
        {
            if (target != null) target.text = value ?? string.Empty;
        }

        /// <summary>
        /// Ignores null objects and skips SetActive when the state already matches.
        /// </summary>
        private static void SetActive(GameObject go, bool active)
        {
            if (go != null && go.activeSelf != active) go.SetActive(active);
        }

        /// <summary>
        /// Missing nodes are skipped; the click component is added when absent, and its callback is
        /// replaced on every call.
        /// </summary>
        private void BindClick(string node, System.Action call, SoundType soundType = SoundType.ButtonClick)
        {
            var go = Select(node);
            if (go == null) return;
            var clickEvent = go.GetOrAddComponent<ClickEventWithSound>();
            clickEvent.SoundType = soundType;
            clickEvent.OnClickCall = call;
        }

        /// <summary>
        /// Null or empty text shows no tip.
        /// </summary>
        private static void ShowTipText(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            TipEvent.Trigger(TipEventType.Fade, text);
        }

        /// <summary>
        /// Parts and animation state of one lane. TargetPct is the runner's last requested
        /// fraction; HasMeters and IsMine are written by ApplyLanes and read by RefreshTrackLoops;
        /// MoveRunner, SetTail, SetGlow and KillTrackTweens replace or kill the three tweens.
        /// </summary>
        private sealed class LaneRow
        {
            public GameObject Root;
            public Text Rank;
            public RectTransform Runner;
            public GameObject PlateMine;
            public GameObject PlateNpc;
            public SocietiesFlagImage Flag;
            public Text Name;
            public Text Meters;
            public RectTransform Tail;
            public CanvasGroup TailGroup;
            public float TailBaseX;
            public Image Glow;
            public bool HasMeters;
            public bool IsMine;
            public float TargetPct;
            public Tween RunnerTween;
            public Tween TailTween;
            public Tween GlowTween;
        }
        #endregion
    }
}
