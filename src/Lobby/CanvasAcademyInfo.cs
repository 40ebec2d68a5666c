/*
 * Builds the academy info window, a scrolling profile page that shows either the local player or
 * another player. OpenFromProfile loads the prefab, initializes it once and calls Open. Open draws
 * a name card at once from local or seed data and marks every section as Loading. SendQuery then
 * asks AcademyInfo.Service for the rest, guarded by a version number and an eight-second timeout.
 * ApplyReply and FailLoadingSections move each section to Ready or Failed, and a failed section
 * can be clicked to retry. Every state change calls Render, which destroys all spawned rows and
 * rebuilds the page from hidden templates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.UI;

namespace Lobby
{
    /// <summary>
    /// 學院資訊視窗（Cav_AcademyInfo.prefab）。
    /// 資料只由 AcademyInfo.Service 提供；各區段各自載入，逾時或失敗的區段可點擊重試。
    /// </summary>
    public class CanvasAcademyInfo : BaseUIController, IEventListener<LobbyEvent>
    {
        /// <summary>
        /// Prefab address passed to CloneThemeMiniGame when the window is opened.
        /// </summary>
        public const string ADDRESS = "Cav_AcademyInfo.prefab";

        private const int DEFAULT_AVATAR_ID = 100101;
        private const string PORTRAIT_KEY_FORMAT = "img_{0:000}_normal";
        private const int AVATAR_SKIN_DIVISOR = 100;               // 頭像 ID 由「角色立繪 ID + 皮膚號」組成
        private const int AVATAR_CHARACTER_DIVISOR = 1000;
        private const float PORTRAIT_SCALE = 1.1f;
        private const float PORTRAIT_HEAD_TOP = 253f;
        private const string NUMBER_FORMAT = "N0";
        private const string EMPTY_VALUE = "-";
        private const string STAGE_FORMAT = "{0}-{1}";
        private const float TOAST_SECONDS = 1.9f;

        private const float SCROLL_HINT_END_TOLERANCE = 24f; // 距離最底端 24px 起算已到底，不再顯示
        private const float ARROW_CYCLE = 1.6f;              // 箭頭慢速上下飄動週期
        private const float ARROW_PEAK = 0.55f;              // 在這裡切換方向（上→下）
        private const float ARROW_UP = 3f;                   // 往上偏移 3px
        private const float ARROW_DOWN = 10f;                // 往下偏移 10px（往下大於往上，才會有在飄的感覺）
        private const float ARROW_MIN_ALPHA = 0.65f;         // 淡出到最暗時仍不消失

        private const string MODE_FORMAT = "{0}<size=32> vs </size>{0}";
        private const string STAGE_RICH_FORMAT = "<size=64><color=#426e82>{0}</color></size>  {1}";
        private const string COUNT_FORMAT = "<size=58><b><color={0}>{1}</color></b></size><size=32><color={2}>  /  </color></size><size=41><color={3}>{4}</color></size>";
        private const float NAME_TOP = -28f;
        private const float NAME_CENTER_TOP = -45f;
        private const int NOT_PLAYED_SIZE = 29;
        private const int DAMAGE_SIZE = 42;
        private const float RENAME_BASE_X = 475f;
        private const int NickNameMinFontSize = 32;
        private const int TitleNameMinFontSize = 22;
        private const float TITLE_NICK_LIFT = 16f;
        private const float STAMP_X = 595f;
        private const float STAMP_X_WIDE = 575f;
        private const int STAMP_WIDE_COUNT = 100;
        private const float SECTION_RULE_GAP = 10f;

        /// <summary>
        /// Captures two digit groups from a chapter key. For example, "S2C7" gives term 2 and
        /// chapter 7 in RenderStory; keys that do not match fall back to table lookups there.
        /// </summary>
        private static readonly Regex ChapterKeyPattern = new Regex("S(\\d+)C(\\d+)");

        private static readonly MatchTheme DuelTheme = new MatchTheme(
            new Color32(220, 238, 226, 255), new Color32(82, 123, 103, 255));
        private static readonly MatchTheme TeamTheme = new MatchTheme(
            new Color32(227, 216, 240, 255), new Color32(132, 113, 156, 255));
        private static readonly Color NotPlayedColor = new Color32(139, 157, 163, 255);
        private static readonly Color LabelColor = new Color32(66, 110, 130, 255);
        private static readonly Color CompleteLabelColor = new Color32(158, 110, 10, 255);

        /// <summary>
        /// Colour pair for a match card or boss group. Soft tints dividers and cell tops; Muted
        /// tints headers and value text.
        /// </summary>
        private readonly struct MatchTheme
        {
            public readonly Color Soft;
            public readonly Color Muted;

            public MatchTheme(Color soft, Color muted)
            {
                Soft = soft;
                Muted = muted;
            }
        }

        /// <summary>
        /// Per-section load state. Loading is the zero value, so a section missing from
        /// _sectionStates reads as Loading in RenderSection.
        /// </summary>
        private enum SectionState
        {
            Loading,
            Ready,
            Failed,
        }

        // ===== 節點 =====
        private RectTransform _content;
        /// <summary>
        /// Scene references resolved once in InitializeUI. _content is the parent of every row that
        /// Spawn creates, and _scroll's own rect is treated as the viewport when measuring how far
        /// is left to scroll.
        /// </summary>
        private ScrollRect _scroll;
        private GameObject _scrollHint;
        private GameObject _scrollFade;
        private Image _scrollArrow;
        private Vector2 _arrowBase;
        private GameObject _toast;
        private Text _txtToast;

        /// <summary>
        /// Inactive templates cloned by Spawn and SpawnIn. InitializeUI hides them all, so only the
        /// clones appear in the list.
        /// </summary>
        private GameObject _cardTemplate;
        private GameObject _privacyTemplate;
        private GameObject _noticeTemplate;
        private GameObject _sectionTemplate;
        private GameObject _sectionTallTemplate;
        private GameObject _subHeaderTemplate;
        private GameObject _matchTemplate;
        private GameObject _storyTemplate;
        private GameObject _bossTemplate;
        private GameObject _collectionTemplate;
        private GameObject _collectionHeadTemplate;

        /// <summary>
        /// Set in InitializeData so that later calls to OpenFromProfile skip Initialize and reuse
        /// the same instance.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Seconds the toast stays visible; Update counts it down and hides the toast when it
        /// reaches zero.
        /// </summary>
        private float _toastTimer;

        // ===== 狀態 =====
        private readonly List<GameObject> _spawned = new List<GameObject>();
        /// <summary>
        /// Completion effects on the current rows. They are enabled only while the canvas is shown,
        /// and the list is emptied whenever the rows are destroyed.
        /// </summary>
        private readonly List<AcademyCollectionCompleteFx> _completeFx = new List<AcademyCollectionCompleteFx>();
        /// <summary>
        /// Load state for each key in AcademyInfoDefine.SectionOrder. Open resets every key to
        /// Loading, and ApplyReply never moves a Ready section back.
        /// </summary>
        private readonly Dictionary<string, SectionState> _sectionStates = new Dictionary<string, SectionState>();
        /// <summary>
        /// Screen position to restore on close. Show records it before switching the current
        /// position to UserProfile.
        /// </summary>
        private NowPosition _prevPosition = NowPosition.Lobby;

        private string _viewAccount;                   // 這一次開啟真正要查的帳號
        private ResultStatisticsInfo _seed;            // 由戰績開啟時提供的對象資訊
        private int _requestVersion;                   // 關閉前使載入中的頭像不寫進已回收節點
        private bool _canBlacklist;                    // 是否顯示「加入黑名單」（只有由戰績開啟時才有意義）
        private AcademyInfoReply _reply;

        // 兩種開啟來源：自己的資訊、戰績中的其他玩家。

        /// <summary>
        /// 載入 prefab 後視需要先初始化，再開啟。
        /// </summary>
        public static void OpenFromProfile(ResultStatisticsInfo seed, bool canBlacklist)
        {
            // The waiting indicator started here is ended either after a successful clone or
            // inside OnLoadFailed, so it does not stay up when the prefab fails.
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            LobbyCreate.Inst.CloneThemeMiniGame(ADDRESS, obj =>
            {
                // Guards both a null clone and a root that lacks this component, reporting both
                // through the same failure path.
                var doOpen = obj != null ? obj.GetComponent<CanvasAcademyInfo>() : null;
                if (doOpen == null)
                {
                    Debug.LogError("[AcademyInfo] Cav_AcademyInfo.prefab 載入失敗或根節點沒有 CanvasAcademyInfo");
                    OnLoadFailed();
                    return;
                }
                // Initialize runs only until InitializeData has set the flag, so repeat opens go
                // straight to Open with new arguments.
                if (!doOpen._isInitialized) doOpen.Initialize(null);
                WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                doOpen.Open(seed, canBlacklist);
            });
        }

        // ===== 事件 =====

        public void OnEventTrigger(LobbyEvent events)
        {
            // 只處理自己的資訊頁
            if (!IsShow || _reply == null || !_reply.IsSelf) return;

            // Icon and nickname events copy the values from CacheData so the card matches local
            // data without a new query. The cost event only re-renders, which re-reads
            // NickNameChangeLimit.CanChange for the rename button.
            switch (events.Type)
            {
                // 換頭貼或改暱稱：以本機資料同步名片並重畫。
                case LobbyEventType.UpdateIcon:
                case LobbyEventType.UpdateNickName:
                    // Only the card fields change here; the section data and states stay as they
                    // are.
                    var self = CacheData.Inst.SelfInfo;
                    _reply.Card.NickName = self.NickName;
                    _reply.Card.Icon = self.Icon;
                    Render();
                    break;
                case LobbyEventType.UpdateNickNameCost:
                    Render();
                    break;
                // 關閉主視窗
                case LobbyEventType.CloseMainWindow:
                    HideCanvas();
                    break;
            }
        }

        // ===== UI 初始化 =====

        protected override void InitializeUI()
        {
            // Resolves all nodes by name through Select. Any missing node throws here rather than
            // later during Render.
            base.InitializeUI();

            Select("txt_Title").GetComponent<Text>().text = AcademyText.Title;
            _content = Select("Content").GetComponent<RectTransform>();
            _scroll = Select("List").GetComponent<ScrollRect>();
            _scrollHint = Select("ScrollHint");
            _scrollFade = Select("img_ScrollFade");
            // The arrow's starting position is stored so AnimateScrollArrow can offset from a
            // fixed base instead of adding to its own drift every frame.
            _scrollArrow = _scrollHint.transform.Find("img_Arrow").GetComponent<Image>();
            _arrowBase = _scrollArrow.rectTransform.anchoredPosition;
            _toast = Select("img_Toast");
            _txtToast = Select("txt_Toast").GetComponent<Text>();

            // The DevBar node is always switched off in this window.
            Select("DevBar").SetActive(false);

            _cardTemplate = Select("item_Card");
            _privacyTemplate = Select("item_Privacy");
            _noticeTemplate = Select("item_Notice");
            _sectionTemplate = Select("item_Section");
            _sectionTallTemplate = Select("item_SectionTall");
            _subHeaderTemplate = Select("item_BossGroup");
            _matchTemplate = Select("item_Match");
            _storyTemplate = Select("item_Story");
            _bossTemplate = Select("item_Boss");
            _collectionTemplate = Select("item_Collection");
            _collectionHeadTemplate = Select("item_CollectionHead");
            // Hides all templates so they do not render among the spawned rows.
            foreach (var t in Templates()) t.SetActive(false);

            // The toast and scroll hint start hidden; ShowToast and UpdateScrollHint turn them on
            // when needed.
            _toast.SetActive(false);
            _scrollHint.SetActive(false);
            _scrollFade.SetActive(false);
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            // The close button routes through OnBackClick, which also cancels pending loads,
            // rather than only hiding the canvas.
            var close = Select("btn_CloseView").GetOrAddComponent<ClickEventWithSound>();
            close.SoundType = SoundType.Cancel;
            close.OnClickCall = OnBackClick;
            // The scroll hint is recalculated on every scroll change so it disappears once the
            // user is within the end tolerance.
            _scroll.onValueChanged.AddListener(_ => UpdateScrollHint());
        }
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            // Lobby events reach OnEventTrigger only while subscribed; UnregisterEvent removes the
            // subscription.
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        /// <summary>
        /// Ends initialization hidden, so the window appears only when Open calls Show.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            // Checked by OpenFromProfile to decide whether Initialize still has to run.
            _isInitialized = true;

            HideCanvas();
        }

        /// <summary>
        /// Stops the completion effects while hidden; OnShow turns them back on.
        /// </summary>
        protected override void OnHide()
        {
            base.OnHide();
            SetCompleteFxEnabled(false);
        }

        protected override void OnShow()
        {
            base.OnShow();
            SetCompleteFxEnabled(true);
        }

        // ===== 開啟／查詢 =====

        private void Open(ResultStatisticsInfo seed, bool canBlacklist)
        {
            // A null seed or a seed with the local account both count as viewing oneself, in which
            // case the local account is queried.
            var self = CacheData.Inst.SelfInfo;
            var isSelf = seed == null || seed.PlayerAccount == self.Account;
            _seed = seed;
            _viewAccount = isSelf ? self.Account : seed.PlayerAccount;
            _canBlacklist = canBlacklist;
            // Bumping the version makes any image loads still pending from an earlier open discard
            // their results.
            _requestVersion++;
            // Cleared so Render does not show the target-hidden notice until a real reply has said
            // so.
            _hasReply = false;

            // 先以已知帳號資訊畫出姓名卡，各區段等待查詢結果
            _reply = new AcademyInfoReply
            {
                IsSelf = isSelf,
                Card = isSelf
                    ? new AcademyCard
                    {
                        Account = self.Account,
                        NickName = self.NickName,
                        Icon = self.Icon,
                        TitleID = AcademyTitle.Enabled ? (AcademyTitle.Service?.EquippedTitleId ?? 0) : 0
                    }
                    : new AcademyCard
                    {
                        Account = seed.PlayerAccount,
                        NickName = seed.PlayerNickname,
                        Icon = seed.PlayerIcon
                    },
            };

            // Every section starts as Loading, so the first Render shows placeholders under each
            // header.
            foreach (var section in AcademyInfoDefine.SectionOrder)
                _sectionStates[section] = SectionState.Loading;

            // Show renders the card before the query is sent; SendQuery then starts the timeout
            // that Update counts down.
            Show();
            SendQuery();
        }

        // ===== 載入逾時 =====

        /// <summary>查詢逾時秒數。</summary>
        private const float QUERY_TIMEOUT_SECONDS = 8f;
        /// <summary>
        /// True once any successful reply has been applied; Render uses it to gate the
        /// hidden-target notice.
        /// </summary>
        private bool _hasReply;
        /// <summary>
        /// Incremented for each query and on close. A callback whose captured version differs is
        /// dropped.
        /// </summary>
        private int _queryVersion;
        /// <summary>
        /// Positive while a query is in flight. Update counts it down in unscaled time and fails
        /// the Loading sections when it reaches zero; RetrySection uses it to avoid sending a
        /// second query.
        /// </summary>
        private float _queryTimer;

        /// <summary>送出有逾時計時器的查詢。每次送出都換一個版本，過期的回包直接丟棄。</summary>
        private void SendQuery()
        {
            // The version and account are captured before the call so a late callback is compared
            // against the values from when it was sent.
            var version = ++_queryVersion;
            var account = _viewAccount;
            // Restarting the timer marks a query as in flight even when the request is a retry.
            _queryTimer = QUERY_TIMEOUT_SECONDS;

            AcademyInfo.Service.Query(account, _seed, reply =>
            {
                if (this == null || version != _queryVersion) return; // 已回收或已過期：放掉它
                _queryTimer = 0f;

                // A null or unsuccessful reply fails only the sections still Loading; Ready
                // sections keep their data.
                if (reply == null || !reply.IsSuccess)
                {
                    Debug.LogError($"[AcademyInfo] 查詢失敗 account={account} e={reply?.e} ErrString={reply?.ErrString}");
                    FailLoadingSections();
                    return;
                }

                // An empty account in the reply skips the check. A different account is accepted
                // only when both the window and the reply are for oneself, and then becomes the
                // account used by later queries.
                var uid = reply.Card?.Account;
                if (!string.IsNullOrEmpty(uid) && uid != _viewAccount)
                {
                    if (!_reply.IsSelf || !reply.IsSelf)
                    {
                        Debug.LogError(
                            $"[AcademyInfo] 回包帳號不符 view={_viewAccount} reply={uid}");
                        FailLoadingSections();
                        return;
                    }
                    // 只接受自己查自己時的帳號變更，其餘一律拒絕。
                    _viewAccount = uid;
                    _reply.Card.Account = uid;
                }

                ApplyReply(reply);
            });
        }

        /// <summary>
        /// Merges a successful reply into the working _reply. Card fields are overwritten only by
        /// non-empty values: an empty nickname or an icon of 0 keeps the current value, while
        /// TitleID is always taken when a card is present.
        /// </summary>
        private void ApplyReply(AcademyInfoReply reply)
        {
            _hasReply = true;
            // The reply decides the final self and hidden flags, replacing the guess Open made
            // from the seed.
            _reply.IsSelf = reply.IsSelf;
            _reply.IsHidden = reply.IsHidden;
            // Keeps the seed nickname when the reply has none, so the card does not go blank.
            if (!string.IsNullOrEmpty(reply.Card?.NickName)) _reply.Card.NickName = reply.Card.NickName;
            if (reply.Card != null && reply.Card.Icon != 0) _reply.Card.Icon = reply.Card.Icon;
            if (reply.Card != null) _reply.Card.TitleID = reply.Card.TitleID;
            // 每一區域各自落定：已經收到的區塊不因其他區塊仍在等待或稍後失敗而回退。
            foreach (var section in AcademyInfoDefine.SectionOrder)
            {
                // Loading and Failed sections both take the new data, so a retried section is
                // filled from any later reply.
                if (_sectionStates[section] == SectionState.Ready) continue;
                CopySection(reply, section);
                // The reply can flag single sections as failed; those get a retry placeholder
                // while the others render.
                _sectionStates[section] = reply.IsSectionFailed(section) ? SectionState.Failed : SectionState.Ready;
            }

            Render();
        }

        /// <summary>
        /// Copies one section's data into _reply. Null lists become empty lists, so the render
        /// methods can loop over them without null checks. Story is copied as is, because
        /// RenderStory handles null.
        /// </summary>
        private void CopySection(AcademyInfoReply from, string section)
        {
            switch (section)
            {
                case AcademyInfoDefine.SectionBattles:
                    // Section keys that do not match any case copy nothing.
                    _reply.Records = from.Records ?? new List<AcademyRecord>();
                    break;
                case AcademyInfoDefine.SectionStory:
                    _reply.Story = from.Story;
                    break;
                case AcademyInfoDefine.SectionBosses:
                    _reply.DayBoss = from.DayBoss ?? new List<AcademyBossBest>();
                    _reply.WeekBoss = from.WeekBoss ?? new List<AcademyBossBest>();
                    break;
                case AcademyInfoDefine.SectionCollections:
                    _reply.Collection = from.Collection ?? new List<AcademyCollection>();
                    break;
            }
        }

        /// <summary>
        /// Ends the in-flight query and turns every Loading section into Failed, which makes each
        /// of them clickable to retry. Called on timeout and on a failed or mismatched reply.
        /// </summary>
        private void FailLoadingSections()
        {
            _queryTimer = 0f;
            foreach (var section in AcademyInfoDefine.SectionOrder)
            {
                if (_sectionStates[section] == SectionState.Loading)
                    _sectionStates[section] = SectionState.Failed;
            }
            Render();
        }

        /// <summary>
        /// Runs when a failed placeholder is clicked. It shows that section as Loading again and
        /// queries again only when no query is in flight.
        /// </summary>
        private void RetrySection(string section)
        {
            // Ignores clicks on placeholders that are not Failed, such as double clicks after the
            // state has already changed.
            if (_sectionStates[section] != SectionState.Failed) return;
            _sectionStates[section] = SectionState.Loading;
            Render();
            // 另一個區域可能正在等待回包；等它回來一起處理，避免重複送同一組查詢。
            if (_queryTimer <= 0f) SendQuery();
        }

        /// <summary>
        /// Ends the waiting indicator and shows a fade tip when the prefab could not be loaded.
        /// </summary>
        private static void OnLoadFailed()
        {
            WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
            TipEvent.Trigger(TipEventType.Fade, AcademyText.LoadFailed);
        }

        // ===== 顯示 =====

        private void Show()
        {
            // The previous position is recorded only when opening fresh. A second Open while
            // already showing keeps the original return position instead of UserProfile.
            var current = CacheData.Inst.GetNowPosition();
            // Also skips recording when the current position is already UserProfile, so closing
            // never returns to this same screen.
            if (!IsShow && current != NowPosition.UserProfile) _prevPosition = current;
            ShowCanvas();
            CacheData.Inst.SetNowPosition(NowPosition.UserProfile);
            Render();
            // Resets the list to the top after the new rows are built.
            _scroll.verticalNormalizedPosition = 1f;
        }

        /// <summary>
        /// Restores the recorded screen position and invalidates both pending image loads and the
        /// pending query before hiding.
        /// </summary>
        private void OnBackClick()
        {
            // Must run before HideCanvas so the position is restored even if hiding triggers other
            // UI changes.
            CacheData.Inst.SetNowPosition(_prevPosition);
            _requestVersion++; // 關閉後載入完成的頭像不得修改 pooled Image
            _queryVersion++;   // 同時放掉掛著的回包：關了還跳出「查詢失敗」很奇怪
            _queryTimer = 0f;
            HideCanvas();
        }

        // ===== 畫面 =====

        private void Render()
        {
            // Every render rebuilds the list from scratch. Per-row changes such as position
            // offsets therefore never accumulate across renders.
            ClearSpawned();
            var reply = _reply;

            RenderCard(Spawn(_cardTemplate), reply);
            // Your own page still shows all sections when hidden, with a notice above them.
            if (reply.IsSelf && reply.IsHidden)
                SetText(Spawn(_noticeTemplate).transform, "txt_Notice", AcademyText.SelfHidden);

            // Another player's hidden page replaces all sections with a single notice, but only
            // after a reply has confirmed it.
            if (_hasReply && reply.IsHidden && !reply.IsSelf)
            {
                SetText(Spawn(_noticeTemplate).transform, "txt_Notice", AcademyText.TargetHidden);
            }
            else
            {
                foreach (var section in AcademyInfoDefine.SectionOrder)
                    RenderSection(section, reply);
            }

            // Forces a layout pass so the content height is current before UpdateScrollHint
            // measures it.
            Canvas.ForceUpdateCanvases();
            UpdateScrollHint();
        }

        /// <summary>
        /// Adds a section's header, then either a placeholder or the real rows. Collections use the
        /// taller header template.
        /// </summary>
        private void RenderSection(string section, AcademyInfoReply reply)
        {
            switch (section)
            {
                case AcademyInfoDefine.SectionBattles: AddSection(AcademyText.MatchRecord); break;
                case AcademyInfoDefine.SectionStory: AddSection(AcademyText.StoryProgress); break;
                case AcademyInfoDefine.SectionBosses: AddSection(AcademyText.ClubBoss); break;
                case AcademyInfoDefine.SectionCollections: AddSection(AcademyText.Collection, _sectionTallTemplate); break;
            }

            // A missing key leaves state at its default, Loading, and shows the loading
            // placeholder.
            _sectionStates.TryGetValue(section, out var state);
            if (state != SectionState.Ready)
            {
                RenderSectionPlaceholder(section, state == SectionState.Failed);
                return;
            }

            switch (section)
            {
                case AcademyInfoDefine.SectionBattles: RenderRecords(reply); break;
                case AcademyInfoDefine.SectionStory: RenderStory(reply.Story); break;
                case AcademyInfoDefine.SectionBosses: RenderBosses(reply); break;
                case AcademyInfoDefine.SectionCollections: RenderCollections(reply); break;
            }
        }

        /// <summary>
        /// Reuses the notice template. Only the failed variant is made clickable, by enabling
        /// raycasts on its image and binding RetrySection for this section.
        /// </summary>
        private void RenderSectionPlaceholder(string section, bool failed)
        {
            var placeholder = Spawn(_noticeTemplate);
            SetText(placeholder.transform, "txt_Notice",
                failed ? AcademyText.SectionFailed : AcademyText.SectionLoading);
            if (!failed) return;
            // The template image may not receive raycasts by default, so it is enabled here for
            // the click to register.
            var image = placeholder.GetComponent<Image>();
            if (image != null) image.raycastTarget = true;
            placeholder.GetOrAddComponent<ClickEventWithSound>().OnClickCall = () => RetrySection(section);
        }

        /// <summary>
        /// Fills the name card. A null Card falls back to an empty AcademyCard so the text setters
        /// still run.
        /// </summary>
        private void RenderCard(GameObject card, AcademyInfoReply reply)
        {
            var root = card.transform;
            // The copy and blacklist handlers capture this info object, so they use the account
            // shown at render time.
            var info = reply.Card ?? new AcademyCard();

            SetText(root, "Footer/txt_CardTitle", AcademyText.CardTitle);
            SetText(root, "txt_NickCaption", AcademyText.NickCaption);
            // Sets the nickname on one line with a minimum font size. This must happen before
            // PlaceRename, which reads the text's preferred width.
            LegacyTextSingleLine.Set(root.Find("txt_NickName")?.GetComponent<Text>(), info.NickName,
                NickNameMinFontSize);
            // RenderTitle may raise the nickname and the rename button, and PlaceRename then keeps
            // that raised y while setting x.
            RenderTitle(root, info.TitleID);
            PlaceRename(root);
            SetText(root, "btn_Copy/txt_Account", info.Account);
            SetText(root, "Footer/btn_Avatar/txt_Label", AcademyText.ChangeAvatar);
            LoadAvatar(root.Find("img_AvatarMask"), info.Icon);

            // Copies the displayed account to the system clipboard and shows the copied toast.
            Bind(root, "btn_Copy",
                () =>
                {
                    GUIUtility.systemCopyBuffer = info.Account;
                    ShowToast(AcademyText.Copied);
                });

            var rename = root.Find("btn_Rename").gameObject;
            var avatar = root.Find("Footer/btn_Avatar").gameObject;
            var blacklist = root.Find("Footer/btn_AddBlack").gameObject;
            // Rename appears only on your own page and only while NickNameChangeLimit allows a
            // change; avatar change appears only on your own page.
            rename.SetActive(reply.IsSelf && NickNameChangeLimit.CanChange);
            avatar.SetActive(reply.IsSelf);
            // The blacklist button needs another player's page, an opener that allowed it and an
            // account not already in the local blacklist.
            blacklist.SetActive(!reply.IsSelf && _canBlacklist && !IsBlacklisted(info.Account));

            Bind(root, "btn_Rename", CanvasAcademyRename.Open);
            Bind(root, "Footer/btn_Avatar", CanvasAcademyAvatar.Open);

            SetText(blacklist.transform, "txt_Label", LocalizationMGR.Inst.GetLocalizedString("8254"));
            // Sends the blacklist request and closes the window immediately, without waiting for a
            // response.
            Bind(root, "Footer/btn_AddBlack",
                () =>
                {
                    ClientSend.Inst.BlacklistAdd(info.Account);
                    OnBackClick();
                });
        }

        // 有稱號時顯示稱號文字，暱稱與改名鈕一起上移。
        private static void RenderTitle(Transform root, int titleId)
        {
            // Returns early if the card has no title label. With titles disabled or an empty
            // display name, the label is hidden and nothing moves.
            var label = root.Find("txt_TitleName")?.GetComponent<Text>();
            if (label == null) return;
            // AcademyTitle.DisplayName decides whether an ID has a name; an empty result is
            // treated as no title.
            var name = AcademyTitle.Enabled ? AcademyTitle.DisplayName(titleId) : string.Empty;
            var show = !string.IsNullOrEmpty(name);
            label.gameObject.SetActive(show);
            if (!show) return;
            LegacyTextSingleLine.Set(label, name, TitleNameMinFontSize);
            // Raises the nickname and rename button by TITLE_NICK_LIFT so the title fits below
            // them. The card is new on every render, so the lift applies once.
            foreach (var path in new[] { "txt_NickName", "btn_Rename" })
                ((RectTransform)root.Find(path)).anchoredPosition += new Vector2(0f, TITLE_NICK_LIFT);
        }

        // 收藏「稱號」列：點了開稱號列表選擇視窗。
        private void BindTitleCollection(Transform row)
        {
            // Enables raycasts on the row frame so the whole collection row can be clicked to open
            // the title picker.
            var frame = row.Find("img_Frame")?.GetComponent<Image>();
            if (frame != null) frame.raycastTarget = true;
            row.gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall =
                () => CanvasAcademyTitle.Open(OnTitleEquipped);
        }

        /// <summary>
        /// Callback from the title picker. It updates only your own card's title and re-renders
        /// only while the window is visible.
        /// </summary>
        private void OnTitleEquipped(int titleId)
        {
            // The destroyed-object check covers a picker that reports back after this window has
            // been destroyed.
            if (this == null || _reply == null || !_reply.IsSelf) return;
            _reply.Card.TitleID = titleId;
            if (IsShow) Render();
        }

        // 改名鈕擺在暱稱文字後面：依文字實際寬度定位。

        private static void PlaceRename(Transform root)
        {
            // Places the rename button right after the nickname text, keeping its current y.
            var name = root.Find("txt_NickName").GetComponent<Text>();
            var rename = root.Find("btn_Rename").GetComponent<RectTransform>();
            // The width is capped at the label's rect. For example, preferred width 300 and rect
            // width 260 put the button at x = 475 + 260 = 735.
            var width = Mathf.Min(name.preferredWidth, name.rectTransform.rect.width);
            rename.anchoredPosition = new Vector2(
                RENAME_BASE_X + width,
                rename.anchoredPosition.y);
        }

        // ===== 戰績 =====

        private void RenderRecords(AcademyInfoReply reply)
        {
            // Two cards from the same template: a duel card with size 1 from record key 0 and a
            // team card with size 3 from record key 5.
            RenderMatch(Spawn(_matchTemplate), 1, reply.FindRecord(0), true);
            RenderMatch(Spawn(_matchTemplate), 3, reply.FindRecord(5), false);
        }

        /// <summary>
        /// Fills one match card. A missing record becomes a default AcademyRecord so each cell
        /// still shows a value.
        /// </summary>
        private void RenderMatch(GameObject card, int size, AcademyRecord record, bool isDuel)
        {
            // Record fields are read without null checks after this fallback.
            record = record ?? new AcademyRecord();
            var root = card.transform;

            ApplyMatchTheme(root, isDuel ? DuelTheme : TeamTheme, isTeam: !isDuel);
            // The size fills both sides of the format. For example, size 3 gives "3<size=32> vs
            // </size>3".
            SetText(root, "txt_Mode", string.Format(MODE_FORMAT, size));
            SetCell(root, 0, AcademyText.Wins, Number(record.Wins));
            SetCell(root, 1, AcademyText.TotalGames, Number(record.TotalGames));
            // A best streak of -1 shows "-". Any other value goes through Number, which shows
            // negatives as 0.
            SetCell(root, 2, AcademyText.BestStreak, record.HighestWinStreak == -1 ? EMPTY_VALUE : Number(record.HighestWinStreak));
            SetCell(root, 3, AcademyText.Score, Number(record.Score));
            SetCell(root, 4, AcademyText.ScoreMax, Number(record.ScoreMax));

            // The badge is chosen from the record score, by a different lookup for duel and team
            // cards.
            LoadBadge(root.Find("img_Badge").GetComponent<Image>(), record.Score, isDuel);
        }

        /// <summary>
        /// Colours a match card and toggles the team-only frame and star. It writes to fixed node
        /// names, so the template must contain img_Div0–1 and cell0–cell4.
        /// </summary>
        private static void ApplyMatchTheme(Transform root, MatchTheme theme, bool isTeam)
        {
            root.Find("img_FrameTeam").gameObject.SetActive(isTeam);

            root.Find("txt_Mode").GetComponent<Text>().color = theme.Muted;
            root.Find("img_HeaderLine").GetComponent<Image>().color = theme.Muted;

            // Only the first three cells get Muted value text; cells 3 and 4 get Soft tops
            // instead.
            for (int i = 0; i < 2; i++)
                root.Find($"img_Div{i}").GetComponent<Image>().color = theme.Soft;

            for (int i = 0; i < 3; i++)
                root.Find($"cell{i}/txt_Value").GetComponent<Text>().color = theme.Muted;
            root.Find("cell3/img_Top").GetComponent<Image>().color = theme.Soft;
            root.Find("cell4").GetComponent<Image>().color = theme.Soft;
            root.Find("cell4/img_Top").GetComponent<Image>().color = theme.Soft;
            root.Find("cell4/img_StarTeam").gameObject.SetActive(isTeam);
        }

        /// <summary>
        /// The duel badge loads asynchronously from a score-icon path; the team badge comes
        /// synchronously from the current season's rank table.
        /// </summary>
        private void LoadBadge(Image badge, int score, bool isDuel)
        {
            if (isDuel)
            {
                // Hidden until the sprite arrives, and it stays hidden when there is no path for
                // the score.
                badge.enabled = false;
                var path = AccountUpLvTable.Inst.FindScoreIcon(score);
                if (string.IsNullOrEmpty(path)) return;
                // The captured version drops the sprite if the window was closed or reopened
                // before the load finished.
                var version = _requestVersion;
                TextureCacheData.Inst.LoadData(path, sprite =>
                {
                    if (badge == null || version != _requestVersion) return;
                    badge.sprite = sprite;
                    badge.enabled = sprite != null;
                }, true);
                return;
            }

            // Looks up the rank row for this score in the current season; a missing row or empty
            // icon name gives no sprite.
            var season = RankTable.Inst.GetCurrentSeasonID();
            var data = RankTable.Inst.FindDataByScore(season, score);
            var teamSprite = data != null && !string.IsNullOrEmpty(data.RANK_ICON)
                ? ResourceService.Inst.GetRankIcon(data.RANK_ICON) : null;
            // With no team sprite, the template's existing sprite is left in place, and the badge
            // shows only if that sprite exists.
            if (teamSprite != null) badge.sprite = teamSprite;
            badge.enabled = badge.sprite != null;
        }

        // ===== 主線進度 =====

        private void RenderStory(AcademyStory story)
        {
            // Shows the furthest main-story progress, or a not-cleared line when there is none.
            var root = Spawn(_storyTemplate).transform;

            // A null story or a chapter key missing from the table both lead to the not-cleared
            // branch.
            var chapter = story != null ? ChapterMainsTable.Inst.FindDataByKey(story.ChapterMainKey) : null;
            // A scene ID of 0 or less counts as not cleared even when the chapter exists.
            var cleared = chapter != null && story.ChapterSceneID > 0;
            root.Find("img_Clear").gameObject.SetActive(cleared);
            if (!cleared)
            {
                SetText(root, "txt_Term", string.Empty);
                SetText(root, "txt_Chapter", AcademyText.NotCleared);
                SetText(root, "txt_Stage", string.Empty);
                return;
            }

            // Term and chapter number come from the key when it matches the pattern. Otherwise the
            // term is 1 and the chapter is the table index plus one.
            var match = ChapterKeyPattern.Match(story.ChapterMainKey);
            // For "S2C7" this gives term 2 and chapter 7. A key such as "X" gives term 1 and the
            // chapter from GetChapterIndex + 1.
            var term = match.Success ? int.Parse(match.Groups[1].Value) : 1;
            var chapterNo = match.Success
                ? int.Parse(match.Groups[2].Value)
                : ChapterMainsTable.Inst.GetChapterIndex(story.ChapterMainKey) + 1;
            var scene = ChapterMainsTable.Inst.FindSceneByKeyAndID(story.ChapterMainKey, story.ChapterSceneID);
            var sceneName = scene != null ? Localize(scene.SceneName) : string.Empty;
            SetText(root, "txt_Term", AcademyText.Semester(term));
            // Both a literal backslash-n sequence and a real newline are replaced with spaces so
            // the chapter name stays on one line.
            SetText(root, "txt_Chapter", Localize(chapter.NAME).Replace("\\n", " ").Replace("\n", " "));
            // Combines the chapter and scene into the stage line. Chapter 7, scene 3 gives "7-3"
            // in the tinted large size, followed by the localized scene name.
            SetText(root, "txt_Stage", string.Format(STAGE_RICH_FORMAT,
                string.Format(STAGE_FORMAT, chapterNo, story.ChapterSceneID), sceneName));
        }

        // ===== 社團 Boss =====

        private void RenderBosses(AcademyInfoReply reply)
        {
            // Day bosses use the duel colours and week bosses the team colours. The last argument
            // switches frames and dots between the two groups.
            RenderBossGroup(AcademyText.DayBoss, AcademyBossList.DayBosses(), reply.DayBoss, DuelTheme, false);
            RenderBossGroup(AcademyText.WeekBoss, AcademyBossList.WeekBosses(), reply.WeekBoss, TeamTheme, true);
        }

        /// <summary>
        /// Adds a group header, then one row per configured boss, filled from the reply's best and
        /// world damage for that boss key.
        /// </summary>
        private void RenderBossGroup(string title, List<AcademyBossRow> rows,
            List<AcademyBossBest> records, MatchTheme theme, bool isWeek)
        {
            var group = Spawn(_subHeaderTemplate).transform;
            group.Find("img_FrameDay").gameObject.SetActive(!isWeek);
            group.Find("img_FrameWeek").gameObject.SetActive(isWeek);
            SetText(group, "Title/txt_Left", title);
            SetText(group, "Head/txt_Right", AcademyText.BestDamage);
            SetText(group, "Head/txt_World", AcademyText.WorldDamage);

            // Rows follow the configured boss list, not the reply, so unplayed bosses still
            // appear.
            foreach (var bossRow in rows)
            {
                // Rows are parented inside the group and are not tracked in _spawned; they are
                // destroyed along with the group.
                var row = SpawnIn(_bossTemplate, group);
                var best = AcademyBossList.BestOf(records, bossRow.BossKey);
                SetText(row, "txt_Name", bossRow.DisplayName);
                // A positive best is shown with thousands separators, for example 1234567 as
                // "1,234,567". Otherwise the not-challenged text is shown in grey at a smaller
                // size.
                SetText(row, "txt_Value",
                    best > 0 ? best.ToString(NUMBER_FORMAT, CultureInfo.InvariantCulture) : AcademyText.NotChallenged);
                var damage = row.Find("txt_Value").GetComponent<Text>();
                damage.color = best > 0 ? theme.Muted : NotPlayedColor;
                damage.fontSize = best > 0 ? DAMAGE_SIZE : NOT_PLAYED_SIZE;
                row.Find("img_DotWeek").gameObject.SetActive(isWeek);

                // A world damage of 0 or less shows "-" rather than a number.
                var world = AcademyBossList.WorldOf(records, bossRow.BossKey);
                SetText(row, "txt_World",
                    world > 0 ? world.ToString(NUMBER_FORMAT, CultureInfo.InvariantCulture) : EMPTY_VALUE);
                row.Find("txt_World").GetComponent<Text>().color = theme.Muted;
            }
        }

        // ===== 收藏 =====

        private void RenderCollections(AcademyInfoReply reply)
        {
            // Adds the header row, then one row per visible collection type in the defined order.
            SetText(Spawn(_collectionHeadTemplate).transform, "txt_Owned", AcademyText.OwnedTotal);

            // The index counts only visible rows and is passed to each row's completion effect.
            var index = -1;
            foreach (var id in AcademyInfoDefine.CollectionOrder)
            {
                if (!AcademyInfoDefine.IsCollectionVisible(id)) continue;
                index++;

                // A type missing from the reply becomes an empty collection of that type, so every
                // visible type still gets a row.
                var item = reply.FindCollection(id) ?? new AcademyCollection { Type = id };
                var row = Spawn(_collectionTemplate).transform;
                var soon = item.IsComingSoon;
                var complete = item.IsComplete;
                // Owned is clamped into the range 0 to Total, with a negative Total treated as 0.
                // For example, owned 12 of 10 shows 10.
                var owned = Mathf.Clamp(item.Owned, 0, Mathf.Max(0, item.Total));

                row.Find("img_FrameComplete").gameObject.SetActive(complete);
                SetText(row, "txt_Name", AcademyText.CollectionName(id));
                var labelColor = complete ? CompleteLabelColor : LabelColor;
                row.Find("img_IconBox/img_BoxComplete").gameObject.SetActive(complete);
                // Each row holds an icon for every type; only the icon for this row's type is
                // shown, with its gold overlay when complete.
                foreach (var other in AcademyInfoDefine.CollectionOrder)
                {
                    var icon = row.Find("img_IconBox/icon_" + other);
                    if (icon == null) continue;
                    icon.gameObject.SetActive(other == id);
                    icon.Find("img_Gold").gameObject.SetActive(complete);
                }

                var name = row.Find("txt_Name").GetComponent<Text>();
                name.color = labelColor;
                var nameRect = name.rectTransform;
                // Complete rows show no progress track, so the name moves to NAME_CENTER_TOP to
                // sit centred.
                nameRect.anchoredPosition = new Vector2(nameRect.anchoredPosition.x, complete ? NAME_CENTER_TOP : NAME_TOP);

                // Coming-soon rows show no count. Other rows fill COUNT_FORMAT with three colours
                // (gold when complete, blue-grey otherwise), the owned count and the total.
                SetText(row, "txt_Count", soon ? string.Empty
                    : complete ? string.Format(COUNT_FORMAT, "#a36d00", owned, "#bb8d28", "#a87812", item.Total)
                    : string.Format(COUNT_FORMAT, "#416f82", owned, "#8faab5", "#7e939d", item.Total));
                SetText(row, "txt_Soon", AcademyText.ComingSoon);
                row.Find("txt_Soon").gameObject.SetActive(soon);
                row.Find("img_Track").gameObject.SetActive(!soon && !complete);
                // The fill width is owned divided by total; for example 3 of 10 sets anchorMax.x
                // to 0.3.
                row.Find("img_Track/img_Fill").GetComponent<RectTransform>().anchorMax =
                    new Vector2(soon ? 0f : (float)owned / item.Total, 1f);

                var stamp = row.Find("img_Complete").gameObject;
                stamp.SetActive(complete);
                var stampRect = (RectTransform)stamp.transform;
                // Counts of 100 or more shift the completion stamp left from x 595 to 575.
                stampRect.anchoredPosition = new Vector2(owned >= STAMP_WIDE_COUNT ? STAMP_X_WIDE : STAMP_X, stampRect.anchoredPosition.y);
                SetText(stamp.transform, "txt_Label", AcademyText.Complete);

                PlayCompleteFx(row, complete, index);
                // Only your own title collection row, when not coming soon, opens the title
                // picker.
                if (id == AcademyInfoDefine.CollectionTitle && !soon && reply.IsSelf) BindTitleCollection(row);
            }
        }

        /// <summary>
        /// Shows the row's completion effect only when complete and tracks it so OnShow and OnHide
        /// can switch it. Rows without an fx_Complete node are skipped.
        /// </summary>
        private void PlayCompleteFx(Transform root, bool complete, int index)
        {
            var fx = root.Find("fx_Complete");
            if (fx == null) return;
            fx.gameObject.SetActive(complete);
            if (!complete) return;
            var effect = fx.GetComponent<AcademyCollectionCompleteFx>();
            effect.Play(index);
            // The effect is enabled only if the window is currently shown; otherwise OnShow
            // enables it later.
            effect.enabled = IsShow;
            _completeFx.Add(effect);
        }

        /// <summary>
        /// Adds a section header using the standard template.
        /// </summary>
        private void AddSection(string title)
        {
            AddSection(title, _sectionTemplate);
        }

        /// <summary>
        /// Sets the header text and starts the divider line just past the text's preferred width.
        /// </summary>
        private void AddSection(string title, GameObject template)
        {
            var root = Spawn(template).transform;
            SetText(root, "txt_Section", title);

            // 分隔線從標題文字右側接續。
            var label = root.Find("txt_Section").GetComponent<Text>();
            var rule = root.Find("img_Rule").GetComponent<RectTransform>();
            // For example, label x 20 and preferred width 150 put the rule's left edge at 20 + 150
            // + 10 = 180.
            rule.offsetMin = new Vector2(
                label.rectTransform.anchoredPosition.x + label.preferredWidth + SECTION_RULE_GAP,
                rule.offsetMin.y);
        }

        // ===== 頭像 =====

        private void LoadAvatar(Transform mask, int icon)
        {
            // An icon of 0 or less uses DEFAULT_AVATAR_ID.
            var id = icon > 0 ? icon : DEFAULT_AVATAR_ID;
            var avatar = mask.Find("img_Avatar").GetComponent<Image>();
            var low = mask.Find("img_PortraitLow/img_Portrait").GetComponent<Image>();
            var top = mask.Find("img_PortraitTop/img_Portrait").GetComponent<Image>();
            // All three images start disabled. Only the path that succeeds turns its images back
            // on.
            avatar.enabled = low.enabled = top.enabled = false;
            // Both callbacks compare this version so a close or reopen drops late images.
            var version = _requestVersion;
            var portraitId = id / AVATAR_SKIN_DIVISOR % AVATAR_CHARACTER_DIVISOR; // 頭像 ID 由「角色立繪 ID + 皮膚號」組成
            // For example, icon 123405 gives 123405 / 100 = 1234, then 1234 % 1000 = 234, so the
            // key is "img_234_normal".
            var portraitKey = string.Format(PORTRAIT_KEY_FORMAT, portraitId);
            // A found portrait fills both the lower and upper portrait layers; a missing one falls
            // back to the round avatar sprite for the full ID.
            TextureCacheData.Inst.LoadData(portraitKey, portrait =>
            {
                if (avatar == null || version != _requestVersion) return;
                if (portrait != null)
                {
                    PlacePortrait(low, portrait);
                    PlacePortrait(top, portrait);
                    return;
                }
                // 立繪圖不存在：退回完整圓形頭像。
                ResourceService.Inst.GetAvatarSprite(id.ToString(), sprite =>
                {
                    // The same checks run again because the fallback loads asynchronously as well.
                    if (avatar == null || version != _requestVersion) return;
                    avatar.sprite = sprite;
                    avatar.enabled = sprite != null;
                });
            }, false);
        }

        /// <summary>
        /// 立繪維持原圖比例等比例放大，並以人物頭頂對齊（見 <see cref="HeadTop"/>）。
        /// </summary>
        private static void PlacePortrait(Image image, Sprite sprite)
        {
            // For example, a 600×900 sprite becomes 660×990.
            var size = sprite.rect.size * PORTRAIT_SCALE;
            var rt = image.rectTransform;
            rt.sizeDelta = size;
            // The head offset is scaled with the image. With a head 40 px below the top edge, y =
            // 253 + 40 × 1.1 = 297.
            rt.anchoredPosition = new Vector2(0f, PORTRAIT_HEAD_TOP + HeadTop(sprite) * PORTRAIT_SCALE);
            image.sprite = sprite;
            image.enabled = true;
        }

        /// <summary>
        /// Half-width in sprite pixels of the central band that HeadTop searches for the highest
        /// vertex.
        /// </summary>
        private const float PORTRAIT_HEAD_BAND = 150f;

        /// <summary>
        /// 在水平中央帶內找出 sprite 頂點的最高處，回傳它距離圖片上緣的像素；
        /// 中央帶內沒有頂點時回傳 0。
        /// </summary>
        private static float HeadTop(Sprite sprite)
        {
            // Mesh vertices are in local units. Multiplying by pixels per unit and adding the
            // pivot converts them to pixel coordinates from the sprite's bottom-left.
            var rect = sprite.rect;
            var ppu = sprite.pixelsPerUnit;
            var pivot = sprite.pivot;
            var highest = float.MinValue;
            foreach (var v in sprite.vertices)
            {
                // Skips vertices more than 150 px from the horizontal centre, so raised arms or
                // props at the sides do not count as the head.
                if (Mathf.Abs(v.x * ppu + pivot.x - rect.width * 0.5f) > PORTRAIT_HEAD_BAND) continue;
                highest = Mathf.Max(highest, v.y * ppu + pivot.y);
            }
            // For example, height 900 with the highest central vertex at 860 returns 40.
            return highest == float.MinValue ? 0f : rect.height - highest;
        }

        // 「往下滾」提示。內容尚未捲到底（留一點緩衝）時才顯示。
        private void UpdateScrollHint()
        {
            // Remaining scroll distance. For example, content 2000, viewport 1200 and 760 scrolled
            // leave 40, which is above the 24 tolerance, so the hint shows.
            var distance = _content.rect.height - ((RectTransform)_scroll.transform).rect.height - _content.anchoredPosition.y;
            // The hint is suppressed on another player's hidden page, where only a single notice
            // is shown.
            var show = _reply != null && (!_reply.IsHidden || _reply.IsSelf)
                       && distance > SCROLL_HINT_END_TOLERANCE;
            if (_scrollHint.activeSelf != show) _scrollHint.SetActive(show);
            if (_scrollFade.activeSelf != show) _scrollFade.SetActive(show);
        }

        // 箭頭慢速上下飄動：週期內先往上，到峰值才反轉往下，再平滑回到起點（透明度一起跟著）。
        private void AnimateScrollArrow()
        {
            // Unscaled time keeps the animation running while the game is paused. For example,
            // time 2.04 wraps to 0.44 and gives phase 0.275.
            var phase = Mathf.Repeat(Time.unscaledTime, ARROW_CYCLE) / ARROW_CYCLE;
            // t rises from 0 to 1 until phase 0.55 and falls back to 0 by phase 1. Phase 0.275
            // gives t 0.5.
            var t = phase < ARROW_PEAK ? phase / ARROW_PEAK : (1f - phase) / (1f - ARROW_PEAK);
            t = Mathf.SmoothStep(0f, 1f, t); // 在轉折點慢慢反轉，不是生硬的 0↔1 跳動

            // t = 0 offsets the arrow 3 px up and t = 1 offsets it 10 px down; t 0.5 gives -3.5
            // px.
            _scrollArrow.rectTransform.anchoredPosition =
                new Vector2(_arrowBase.x, _arrowBase.y + Mathf.Lerp(ARROW_UP, -ARROW_DOWN, t));

            var c = _scrollArrow.color;
            // Alpha runs from 0.65 at t = 0 to fully opaque at t = 1; t 0.5 gives 0.825.
            c.a = Mathf.Lerp(ARROW_MIN_ALPHA, 1f, t);
            _scrollArrow.color = c;
        }

        /// <summary>
        /// Reuses the single toast, so a new message replaces the text and restarts the full 1.9 s
        /// display.
        /// </summary>
        private void ShowToast(string text)
        {
            _txtToast.text = text;
            _toast.SetActive(true);
            _toastTimer = TOAST_SECONDS;
        }

        /// <summary>
        /// Per-frame work runs only while shown: query timeout, arrow animation and toast expiry,
        /// all in unscaled time.
        /// </summary>
        private void Update()
        {
            // The query timer also pauses while hidden. OnBackClick clears it anyway, so a closed
            // window does not time out later.
            if (!IsShow) return;

            // The warning and failure fire once, on the frame the timer crosses zero.
            if (_queryTimer > 0f)
            {
                _queryTimer -= Time.unscaledDeltaTime;
                if (_queryTimer <= 0f)
                {
                    Debug.LogWarning($"[AcademyInfo] academy|info 逾時 {QUERY_TIMEOUT_SECONDS}s account={_viewAccount}");
                    FailLoadingSections();
                }
            }
            if (_scrollHint != null && _scrollHint.activeSelf) AnimateScrollArrow(); // 僅在要顯示時才飄動，不耗額外每幀工作
            // Returns early when no toast is pending, so the toast is not touched every frame.
            if (_toastTimer <= 0f) return;
            _toastTimer -= Time.unscaledDeltaTime;
            if (_toastTimer <= 0f) _toast.SetActive(false);
        }

        // ===== 小工具 =====

        private static bool IsBlacklisted(string account)
        {
            // 空帳號不算在黑名單內；BlackList 可能尚未載入。
            if (string.IsNullOrEmpty(account)) return false;
            // Compares account strings exactly; a null blacklist counts as not blacklisted.
            return CacheData.Inst.BlackList?.Exists(item => item.Account == account) ?? false;
        }

        /// <summary>
        /// Sets the label and value texts of the cell named cell plus the index.
        /// </summary>
        private static void SetCell(Transform root, int index, string label, string value)
        {
            var cell = root.Find($"cell{index}");
            SetText(cell, "txt_Label", label);
            SetText(cell, "txt_Value", value);
        }

        /// <summary>
        /// Missing nodes are ignored, and a null value is written as an empty string.
        /// </summary>
        private static void SetText(Transform root, string path, string value)
        {
            var target = root.Find(path);
            // Assumes any node that exists at the path carries a Text component.
            if (target != null) target.GetComponent<Text>().text = value ?? string.Empty;
        }

        /// <summary>
        /// Unlike SetText, this requires both the node and a ClickEvent component. The handler is
        /// replaced, not added to, so rebinding on each render does not stack handlers.
        /// </summary>
        private static void Bind(Transform root, string path, Action onClick)
        {
            root.Find(path).GetComponent<ClickEvent>().OnClickCall = () => onClick();
        }

        /// <summary>
        /// Formats with invariant thousands separators after clamping at zero. For example, 12345
        /// gives "12,345" and -5 gives "0".
        /// </summary>
        private static string Number(int value)
        {
            return Mathf.Max(0, value).ToString(NUMBER_FORMAT, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns an empty string for an empty key and the key itself when no localized text
        /// exists, so raw keys show instead of blanks.
        /// </summary>
        private static string Localize(string key)
        {
            if (string.IsNullOrEmpty(key)) return string.Empty;

            var localized = LocalizationMGR.Inst.GetLocalizedString(key);
            if (!string.IsNullOrEmpty(localized)) return localized;
            return key;
        }

        /// <summary>
        /// Creates an active copy of the template under the list content and tracks it for
        /// ClearSpawned.
        /// </summary>
        private GameObject Spawn(GameObject template)
        {
            // The template itself stays inactive; the copy is activated below.
            var item = Instantiate(template, _content);
            item.SetActive(true);
            _spawned.Add(item);
            return item;
        }

        /// <summary>
        /// Creates an active copy inside another spawned row. It is not tracked, so it lives and
        /// dies with its parent.
        /// </summary>
        private Transform SpawnIn(GameObject template, Transform parent)
        {
            var item = Instantiate(template, parent);
            item.SetActive(true);
            return item.transform;
        }

        /// <summary>
        /// Walks the tracked effects and skips entries whose objects were already destroyed.
        /// </summary>
        private void SetCompleteFxEnabled(bool isEnabled)
        {
            foreach (var effect in _completeFx)
            {
                if (effect != null) effect.enabled = isEnabled;
            }
        }

        /// <summary>
        /// Destroys every spawned row and forgets the effects that lived on them. Render calls this
        /// first.
        /// </summary>
        private void ClearSpawned()
        {
            // Destroy takes effect later in the frame, so old rows may still exist until the frame
            // ends.
            foreach (var item in _spawned) Destroy(item);
            _spawned.Clear();
            _completeFx.Clear();
        }

        /// <summary>
        /// Lists every template so InitializeUI can deactivate them together.
        /// </summary>
        private IEnumerable<GameObject> Templates()
        {
            yield return _cardTemplate;
            yield return _privacyTemplate;
            yield return _noticeTemplate;
            yield return _sectionTemplate;
            yield return _sectionTallTemplate;
            yield return _subHeaderTemplate;
            yield return _matchTemplate;
            yield return _storyTemplate;
            yield return _bossTemplate;
            yield return _collectionTemplate;
            yield return _collectionHeadTemplate;
        }

        /// <summary>
        /// Looks up a named node under this window through the shared utility and the base root
        /// cache.
        /// </summary>
        private GameObject Select(string name)
        {
            return Utilities.Select(RootTransformCache, base.transform, name);
        }
    }
}
