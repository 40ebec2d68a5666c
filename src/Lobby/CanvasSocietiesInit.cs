/*
 * Runs the lobby page where the player finds, creates or joins a club. It reacts to SocietiesEvent
 * messages from the network side, sends requests through ClientSend, and fills a recommend list, a
 * filter menu and three modals (create, detail, invite) that share one modal layer. InitializeUI
 * caches nodes and entrance targets, and InitializeData resets the form and hides the canvas. An
 * OpenInit event then requests the list for the current filter; the page is shown when the first
 * list that matches that filter arrives, and an error during that wait returns to the lobby.
 * OnShow plays a DOTween entrance while a block mask swallows clicks, and OnHide or OnDestroy
 * snaps every node back to its home state. An "already joined" error gets delayed retries, then
 * one self-info recheck, and then either enters the club or shows a message and leaves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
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
using SoundEvent = Utility.SoundEvent;
using SoundEventType = Utility.SoundEventType;

namespace Lobby
{
    /// <summary>
    /// Listens to four event types. RegisterEvent and UnregisterEvent subscribe and unsubscribe all
    /// of them in pairs, so a new listener interface here also needs a line in both methods.
    /// </summary>
    public class CanvasSocietiesInit : BaseUIController,
        IEventListener<SocietiesEvent>,
        IEventListener<BackEvent>,
        IEventListener<WalletEvent>,
        IEventListener<RedPointEvent>
    {
        // ─── 入场动画 ────────────────────────────────────────────────────────
        //
        // 节点与入场方式：
        //   img_Banner（X 起飞 -240；Delay 0）
        //   Bottom（Y 起飞 -220；Delay 0.06）
        //   btn_Create / btn_QuickJoin（X 起飞 +280；Delay 0.08 / 0.13）
        //   SearchRow（Scale 弹出 0.85→1；Delay 0.18）
        //   RecommendHeader（X 起飞 -180；Delay 0.18）
        //   FilterRow（X 起飞 +180；Delay 0.18）
        //   img_bg / LoopVerticalScroll / EmptyTip（整体淡入）
        //
        // 位移用 Cubic.Out，缩放用 Back.Out；入场期间通过 img_block 拦截点击，
        // 避免入场没结束就点到按钮。

        /// <summary>
        /// 单次入场动画的目标对象与起始 / HOME 状态缓存。
        /// </summary>
        private sealed class EnterTarget
        {
            /// <summary>
            /// Node that slides or scales. Entries whose node is not a RectTransform are never
            /// created, so this is non-null when cached, though the object can be destroyed later.
            /// </summary>
            public RectTransform Rect;
            /// <summary>
            /// Fetched or added by EnsureCanvasGroup. Its alpha goes from 0 to 1 during the
            /// entrance, and StopEnterAnimation forces it back to 1.
            /// </summary>
            public CanvasGroup Group;
            /// <summary>
            /// Read once in CacheEnterTargets. Both play and stop write this value back, so a later
            /// layout move of the node is overwritten by the next entrance.
            /// </summary>
            public Vector2 HomePosition;
            public Vector3 HomeScale;
            public EnterStepInfo Step;
        }

        /// <summary>
        /// 入场步骤描述：node 路径 / 起始 anchoredPosition 偏移 / Delay / 是否走 scale 弹出。
        /// </summary>
        private readonly struct EnterStepInfo
        {
            public readonly string Node;
            public readonly Vector2 Offset;   // (0, 0) 时配合 UseScale 走缩放弹出
            public readonly float Delay;
            /// <summary>
            /// When true, PlayEnterAnimation scales from EnterSearchRowScale and ignores Offset.
            /// When false, it slides from HomePosition + Offset.
            /// </summary>
            public readonly bool UseScale;

            /// <summary>
            /// useScale defaults to false, so a step that only slides can omit it.
            /// </summary>
            public EnterStepInfo(string node, Vector2 offset, float delay, bool useScale = false)
            {
                Node = node;
                Offset = offset;
                Delay = delay;
                UseScale = useScale;
            }
        }

        // 入场持续时长
        private const float EnterItemDuration = 0.3f;
        // 搜索圈入场缩放起始值（比例 0.85 → 1）
        private const float EnterSearchRowScale = 0.85f;

        // 入场步骤清单（与 prefab 节点名一一对应；搜索圈用 Scale 一起弹出）
        private static readonly EnterStepInfo[] EnterSteps = new EnterStepInfo[]
        {
            new EnterStepInfo("img_Banner",        new Vector2(-240f, 0f),  0f,    false),
            new EnterStepInfo("Bottom",            new Vector2(0f,    -220f), 0.06f, false),
            new EnterStepInfo("btn_Create",        new Vector2(280f,  0f),  0.08f, false),
            new EnterStepInfo("btn_QuickJoin",     new Vector2(280f,  0f),  0.13f, false),
            new EnterStepInfo("SearchRow",         Vector2.zero,            0.18f, true),
            new EnterStepInfo("RecommendHeader",   new Vector2(-180f, 0f),  0.18f, false),
            new EnterStepInfo("FilterRow",         new Vector2(180f,  0f),  0.18f, false),
        };

        // 推荐列表区：自身 + 背景 + EmptyTip 整体淡入
        private static readonly string[] EnterListNodes = new string[]
        {
            "img_bg",
            "LoopVerticalScroll",
            "EmptyTip",
        };

        // 下层统一延迟
        private const float EnterLowerDelay = 0.18f;
        // 下层淡入时长
        private const float EnterListDuration = 0.22f;
        // 推荐列表 Cell 入场延迟与 Stagger
        private const float EnterCellDelay = 0.32f;
        /// <summary>
        /// Gap between recommend cells. ApplyRecommendFilter also uses it with zero delay when the
        /// list is replaced while the page is visible.
        /// </summary>
        private const float EnterCellStagger = 0.05f;
        // 入场阻断罩节点名
        private const string NodeBlockMask = "img_block";

        /// <summary>
        /// Filled in EnterSteps order, with missing nodes skipped. If it ends up empty,
        /// PlayEnterAnimation returns at once, so the list fade, the cell stagger and the block
        /// mask are skipped as well.
        /// </summary>
        private readonly List<EnterTarget> _enterTargets = new List<EnterTarget>();
        /// <summary>
        /// Groups of the list area. They only fade: they start at alpha 0 and reach 1 at
        /// EnterLowerDelay + EnterListDuration = 0.40 s.
        /// </summary>
        private readonly List<CanvasGroup> _enterListGroups = new List<CanvasGroup>();
        /// <summary>
        /// Stays null when the prefab has no img_block; SetBlockMask then does nothing.
        /// </summary>
        private GameObject _blockMask;
        /// <summary>
        /// Non-null while an entrance is playing. It is cleared by OnEnterAnimationFinishedCallback
        /// or by StopEnterAnimation.
        /// </summary>
        private Sequence _enterSequence;

        // 上次点击刷新的时间（Time.unscaledTime）。
        private float _lastRefreshTime = -float.MaxValue;

        // ─── 节点缓存 ─────────────────────────────────────────────────────────

        private Text _txtBannerTitle;
        private Text _txtBannerSub;
        private Text _txtCreateSub;
        private Text _txtQuickJoinHint;
        private Text _txtCreateTitle;
        private Text _txtCreatePrice;
        private InputField _inputSearch;
        private Text _txtSearchBtn;
        private Text _txtQuickJoin;
        private Text _txtRecommendTitle;
        /// <summary>
        /// Divider next to the recommend title, placed and sized by FitRecommendRule.
        /// </summary>
        private RectTransform _recommendRuleRect;
        private GameObject _emptyTip;
        private Text _txtEmptyTip;
        /// <summary>
        /// Taken from the LoopVerticalScroll node. It receives a copy of _recommendSource and runs
        /// its own cell stagger.
        /// </summary>
        private SocietiesRecommendLoopScrollInitialize _recommendScroll;
        private GameObject _btnFilter;
        private RectTransform _btnFilterRect;
        /// <summary>
        /// Parent of btn_filter. It is rebuilt after the filter label changes width.
        /// </summary>
        private RectTransform _filterRowRect;
        private Text _txtFilterLabel;
        private GameObject _filterRedPoint;
        private GameObject _filterInviteRedPoint;
        /// <summary>
        /// Flipped vertically through localScale.y to show whether the menu is open or closed.
        /// </summary>
        private RectTransform _filterArrow;
        private GameObject _filterView;
        /// <summary>
        /// The "Content" child of FilterView, moved under the filter button by AlignFilterMenu.
        /// </summary>
        private RectTransform _filterMenuRect;
        private GameObject _btnRefresh;
        private Image _imgRefresh;
        private Text _txtRefresh;
        /// <summary>
        /// Indexed like FilterOptions. An entry stays null when its Item_filter_i node or component
        /// is missing.
        /// </summary>
        private Image[] _filterItemImages;
        private Text[] _filterItemTexts;
        /// <summary>
        /// Last list received. It is replaced (never merged) by SetRecommendList and sorted in
        /// place for the selected filter.
        /// </summary>
        private List<SocietiesInfo> _recommendSource = new List<SocietiesInfo>();

        /// <summary>
        /// Shared overlay for every modal. BackEvent closes a modal first while this is active, and
        /// only then closes the page.
        /// </summary>
        private GameObject _modalLayer;
        private GameObject _createModal;
        private GameObject _detailModal;
        private Text _txtCreateModalTitle;
        private Text _txtDetailModalTitle;
        private GameObject _createCloseHint;
        private GameObject _detailCloseHint;

        /// <summary>
        /// Parallel to _flagGlyphs by index. A glyph entry may be null because it is added whenever
        /// its button exists.
        /// </summary>
        private readonly List<Image> _flagButtons = new List<Image>();
        private readonly List<Text> _flagGlyphs = new List<Text>();
        /// <summary>
        /// Built once, lazily, in ApplyStaticTexts. Each entry binds one flag button to its glyph.
        /// </summary>
        private readonly List<SocietiesFlagImage> _flagImages = new List<SocietiesFlagImage>();
        /// <summary>
        /// btn_Join_i images. The list index is also the join type value sent on create.
        /// </summary>
        private readonly List<Image> _joinButtons = new List<Image>();
        private readonly List<Text> _joinTexts = new List<Text>();
        private InputField _inputName;
        private InputField _inputIntro;
        private Text _txtIntroCount;
        private Text _txtDiamondOwn;
        /// <summary>
        /// Rebuilt after the diamond text changes, so its layout follows the new text width.
        /// </summary>
        private RectTransform _diamondLayoutRect;
        private Image _imgSubmitBtn;
        private Text _txtSubmit;

        private Image _imgDetailFlag;
        private Text _txtDetailFlag;
        /// <summary>
        /// Bound once to the detail image and glyph in CacheDetailModalNodes, then reused by every
        /// detail open.
        /// </summary>
        private readonly SocietiesFlagImage _detailFlag = new SocietiesFlagImage();
        private Text _txtDetailName;
        private Text _txtDetailPresident;
        private Text _txtDetailLevel;
        private Text _txtDetailIntro;
        private Image _imgDetailApplyBtn;
        private Text _txtDetailApply;
        /// <summary>
        /// Parallel to _detailInfoValues. A row is kept when either its label or its value exists,
        /// so one side of a pair may be null.
        /// </summary>
        private readonly List<Text> _detailInfoLabels = new List<Text>();
        private readonly List<Text> _detailInfoValues = new List<Text>();

        /// <summary>
        /// Hidden while the canvas is shown only for an invite, and shown again by
        /// CloseInviteNotifyOnlyView.
        /// </summary>
        private GameObject _initPage;
        private GameObject _inviteModal;
        private Image _imgInviteFlag;
        private Text _txtInviteFlagGlyph;
        private readonly SocietiesFlagImage _inviteFlag = new SocietiesFlagImage();
        private Text _txtInviteTitle;
        private Text _txtInviteClubName;
        private Text _txtInviteLevel;
        private Text _txtInviteMember;
        private Image _imgInviterAvatar;
        /// <summary>
        /// Sprite the avatar image had at cache time. It is restored before each inviter avatar
        /// load.
        /// </summary>
        private Sprite _defaultInviterAvatar;
        private Text _txtInviterName;
        private Text _txtInviteAccept;
        private Text _txtInviteDecline;
        /// <summary>
        /// Club of the open invite. The avatar callback compares it by reference to drop loads that
        /// finish after the invite has changed.
        /// </summary>
        private SocietiesInfo _inviteTarget;
        /// <summary>
        /// Set when an invite arrives while the page is hidden. In that mode the entrance is
        /// skipped, and CloseModal hides the whole canvas.
        /// </summary>
        private bool _inviteNotifyOnly;

        // ─── 状态 ─────────────────────────────────────────────────────────────

        private int _selectedFlag;
        /// <summary>
        /// Index into the join buttons, also sent as the join type in ClubGroupCreate.
        /// </summary>
        private int _selectedJoinType;
        /// <summary>
        /// Starts at FilterEvaluation. Positive values are sent as the recommend sort type and are
        /// checked against events.SortType.
        /// </summary>
        private int _selectedFilter = FilterEvaluation;
        /// <summary>
        /// Club whose detail was last requested. It blocks repeat requests for the same ID and is
        /// reset to 0 by CloseModal.
        /// </summary>
        private long _detailRequestedID;
        /// <summary>
        /// True from OpenInit until a list matching the filter arrives, an error ends the open, or
        /// the timeout fires. It decides whether a list shows the canvas and whether an error
        /// returns to the lobby.
        /// </summary>
        private bool _waitingFirstList;
        /// <summary>
        /// Bumped on each OpenInit, so the timeout of an earlier open cannot clear the flag of a
        /// later one.
        /// </summary>
        private int _openRequestID;
        /// <summary>
        /// 16000 ms wait for the first list before _waitingFirstList is dropped.
        /// </summary>
        private const int OpenTimeoutMs = 16000;
        /// <summary>
        /// Already-joined retries in the current open. It is reset on OpenInit and on every
        /// accepted list.
        /// </summary>
        private int _alreadyJoinedRetry;
        /// <summary>
        /// Club shown in the detail modal, and the target of the apply or cancel button.
        /// </summary>
        private SocietiesInfo _detailTarget;
        /// <summary>
        /// Club of the cancel request in flight; 0 means none.
        /// </summary>
        private long _cancelingClubID;
        /// <summary>
        /// Time.unscaledTime when the cancel request was sent. It is compared with
        /// CancelIntentValidSeconds.
        /// </summary>
        private float _cancelingSentAt;
        /// <summary>
        /// A cancel error only counts as belonging to the click if it arrives within 15 s of the
        /// send.
        /// </summary>
        private const float CancelIntentValidSeconds = 15f;

        /// <summary>
        /// Assigned in the inspector. A null sprite leaves a join button's current sprite unchanged
        /// in RefreshJoinPick.
        /// </summary>
        [Header("創建彈窗選取態底圖")]
        [SerializeField]
        private Sprite _sprJoinPicked;
        [SerializeField]
        private Sprite _sprJoinNormal;
        /// <summary>
        /// One shared highlight frame that MoveFlagSelect moves onto the chosen flag.
        /// </summary>
        private RectTransform _flagSelect;

        /// <summary>
        /// Alpha of the button image when submit or apply is unavailable.
        /// </summary>
        private const float SubmitDisabledAlpha = 0.5f;
        /// <summary>
        /// A scale of -1 mirrors the arrow while the menu is open; 1 restores it.
        /// </summary>
        private const float FilterArrowExpandScaleY = -1f;
        private const float FilterArrowCollapseScaleY = 1f;
        /// <summary>
        /// The menu is placed 15 units below the button and reaches 30 units past its right edge.
        /// </summary>
        private const float FilterMenuGap = 15f;
        private const float FilterMenuRightOverhang = 30f;
        /// <summary>
        /// Positive filters go to the server as the recommend sort type. The negative ones below
        /// never do: RequestCurrentList routes them to their own messages.
        /// </summary>
        private const int FilterEvaluation = 4;
        private const int FilterFreeJoin = 2;
        private const int FilterReviewJoin = 3;
        private const int FilterMyApply = -1;
        private const int FilterMyInvite = -2;
        /// <summary>
        /// Order of the menu items: Item_filter_i maps to FilterOptions[i], in both the click
        /// bindings and ApplyFilterOptions.
        /// </summary>
        private static readonly int[] FilterOptions = new int[]
        {
            FilterEvaluation, FilterFreeJoin, FilterReviewJoin, FilterMyApply, FilterMyInvite
        };
        /// <summary>
        /// Shared buffer for GetWorldCorners. Unity fills it bottom-left, top-left, top-right,
        /// bottom-right, so index 3 is the bottom-right corner.
        /// </summary>
        private static readonly Vector3[] FilterBtnCorners = new Vector3[4];
        /// <summary>
        /// Picked and normal backgrounds are both fully transparent, so only the text colour marks
        /// the picked item.
        /// </summary>
        private static readonly Color FilterPickedBg = new Color(1f, 1f, 1f, 0f);
        private static readonly Color FilterPickedTxt = new Color32(0x18, 0x7F, 0x96, 0xFF);
        private static readonly Color FilterNormalBg = new Color(1f, 1f, 1f, 0f);
        private static readonly Color FilterNormalTxt = new Color32(0x35, 0x35, 0x35, 0xFF);

        /// <summary>
        /// Seconds between manual refreshes. The same value is the delay before the button look is
        /// restored.
        /// </summary>
        private const float RefreshCooldownSeconds = 5f;
        private const float LockedAlpha = 0.55f;
        private const float NormalAlpha = 1f;
        /// <summary>
        /// Localization key of the tip shown when refresh is pressed during the cooldown.
        /// </summary>
        private const string LocKeyRefreshCooling = "31914";

        /// <summary>
        /// Server error code that gets the retry and recheck handling in OnPacketError.
        /// </summary>
        private const int ErrorAlreadyJoined = 420105;
        /// <summary>
        /// Allows one self-info recheck per open. It is reset on OpenInit.
        /// </summary>
        private bool _clubRecheckSent;
        /// <summary>
        /// Error string saved for OnClubRecheckDone, which runs later when the recheck answer
        /// arrives.
        /// </summary>
        private string _alreadyJoinedErrString = string.Empty;
        /// <summary>
        /// Up to 3 delayed retries, waiting 300, 600 and 900 ms (RetryDelayStepMs × attempt).
        /// </summary>
        private const int MaxAlreadyJoinedRetry = 3;
        private const int RetryDelayStepMs = 300;
        private const string LocKeyAlreadyJoined = "648";

        /// <summary>
        /// Looks up btn_Join_0 and btn_Join_1.
        /// </summary>
        private const int CreateJoinTypeCount = 2;
        /// <summary>
        /// Score threshold sent with every create request.
        /// </summary>
        private const long CreateScoreThreshold = 0L;
        private const string NodeModalLayer = "ModalLayer";
        private const string NodeCreateModal = "CreateModal";
        private const string NodeDetailModal = "DetailModal";
        private const string NodeInitPage = "InitPage";
        private const string NodeInviteModal = "InviteModal";
        /// <summary>
        /// The divider starts 24 units after the title and ends at 584 units past the layout's left
        /// padding. It is hidden when it would be narrower than 40.
        /// </summary>
        private const float RecommendRuleGap = 24f;
        private const float RecommendRuleEnd = 584f;
        private const float RecommendRuleMinWidth = 40f;
        /// <summary>
        /// Row 1 of the detail grid shows club power through SocietiesPowerText instead of a plain
        /// string.
        /// </summary>
        private const int DetailPowerIndex = 1;
        /// <summary>
        /// Evaluation value shown when a club has no review.
        /// </summary>
        private const string NoReview = "—";
        private const string LocKeyTopUpAsk = "45";
        private const string LocKeyMemberFull = "649";
        private const string LocKeyJoinClosed = "639";
        private const string LocKeyScoreNotEnough = "650";

        /// <summary>页面展示时的入场动画：每个 RectTransform 起始 offset/scale + 淡入。</summary>
        protected override void OnShow()
        {
            // base first, so the page is visible before the entrance sets alphas and offsets.
            base.OnShow();
            PlayEnterAnimation();
        }

        /// <summary>
        /// Snaps nodes home on hide, so a half-played entrance does not leave them offset or faded.
        /// </summary>
        protected override void OnHide()
        {
            base.OnHide();
            StopEnterAnimation();
        }

        /// <summary>
        /// Kills the sequence and resets nodes while they still exist, before base teardown.
        /// </summary>
        protected override void OnDestroy()
        {
            StopEnterAnimation();
            base.OnDestroy();
        }

        /// <summary>查找入场节点并记录 HOME 位置与缩放。</summary>
        private void CacheEnterTargets()
        {
            // Clearing makes a second call rebuild the list and re-read home values from the
            // current layout.
            _enterTargets.Clear();
            for (int i = 0; i < EnterSteps.Length; i++)
            {
                EnterStepInfo info = EnterSteps[i];
                // Nodes are looked up by name with the same helper as the rest of the page. A
                // renamed prefab node is skipped, and its entrance step silently drops.
                GameObject node = Utilities.Select(RootTransformCache, transform, info.Node);
                if (node == null)
                {
                    continue;
                }

                RectTransform rect = node.transform as RectTransform;
                if (rect == null)
                {
                    continue;
                }

                // Home values are captured here, before any entrance has moved the node. Calling
                // this mid-entrance would record offset positions as home.
                _enterTargets.Add(new EnterTarget
                {
                    Rect = rect,
                    Group = EnsureCanvasGroup(node),
                    HomePosition = rect.anchoredPosition,
                    HomeScale = rect.localScale,
                    Step = info
                });
            }

            _enterListGroups.Clear();
            for (int i = 0; i < EnterListNodes.Length; i++)
            {
                GameObject node = Utilities.Select(RootTransformCache, transform, EnterListNodes[i]);
                if (node == null)
                {
                    continue;
                }
                // List-area nodes only need a CanvasGroup; their position is left alone.
                _enterListGroups.Add(EnsureCanvasGroup(node));
            }

            // 入场阻断罩：初始关闭，入场期间才打开
            _blockMask = Utilities.Select(RootTransformCache, transform, NodeBlockMask);
            // The mask starts closed. Only PlayEnterAnimation opens it.
            SetBlockMask(false);
        }

        /// <summary>开启 / 关闭入场阻断罩。入场中罩住点击防打断；结束后关闭恢复可点。</summary>
        private void SetBlockMask(bool isBlock)
        {
            // No mask node means nothing to toggle, and clicks are never blocked.
            if (_blockMask == null)
            {
                return;
            }
            // Skips SetActive when the state already matches.
            if (_blockMask.activeSelf == isBlock)
            {
                return;
            }
            _blockMask.SetActive(isBlock);
        }

        /// <summary>
        /// The CanvasGroup stays on the node after it is added, so later calls reuse it.
        /// </summary>
        private static CanvasGroup EnsureCanvasGroup(GameObject go)
        {
            CanvasGroup cg = go.GetComponent<CanvasGroup>();
            if (cg == null)
            {
                cg = go.AddComponent<CanvasGroup>();
            }
            return cg;
        }

        /// <summary>启动入场 Sequence：每个目标先置「淡入起点」（alpha=0 + offset/scale 起始）再按 Delay 播放归位。</summary>
        private void PlayEnterAnimation()
        {
            // Without cached targets there is no entrance at all, including the list fade and the
            // mask.
            if (_enterTargets.Count == 0)
            {
                return;
            }
            // 仅弹出受邀弹窗时不播入场
            if (_inviteNotifyOnly)
            {
                return;
            }
            // Stopping first snaps nodes home, so the new start offsets are measured from home and
            // not from a mid-tween position.
            StopEnterAnimation();

            // SetLink kills the sequence with this GameObject. SetUpdate(true) runs it on unscaled
            // time, so it plays even when Time.timeScale is 0.
            _enterSequence = DOTween.Sequence().SetLink(gameObject).SetUpdate(true);
            // Latest end time of any part. The finish callback is placed at this time.
            float longest = 0f;

            for (int i = 0; i < _enterTargets.Count; i++)
            {
                EnterTarget target = _enterTargets[i];
                if (target.Rect == null || target.Group == null)
                {
                    continue;
                }
                float delay = target.Step.Delay;

                // 起点：alpha=0 + offset / scale 起始
                target.Group.alpha = 0f;
                // Insert places the tween at an absolute time. Steps sharing a delay, such as the
                // three at 0.18, play together.
                _enterSequence.Insert(delay, target.Group.DOFade(1f, EnterItemDuration));

                if (target.Step.UseScale)
                {
                    // Example: home scale (1,1,1) starts at (0.85,0.85,0.85) and OutBack
                    // overshoots slightly before settling back to 1.
                    target.Rect.localScale = target.HomeScale * EnterSearchRowScale;
                    _enterSequence.Insert(delay,
                        target.Rect.DOScale(target.HomeScale, EnterItemDuration).SetEase(Ease.OutBack));
                }
                else
                {
                    // Example: img_Banner with home (100,50) starts at (-140,50) and slides right
                    // over 0.3 s.
                    target.Rect.anchoredPosition = target.HomePosition + target.Step.Offset;
                    _enterSequence.Insert(delay,
                        target.Rect.DOAnchorPos(target.HomePosition, EnterItemDuration)
                            .SetEase(Ease.OutCubic));
                }

                // Example: SearchRow ends at 0.18 + 0.3 = 0.48 s, the latest of the steps as
                // configured.
                longest = Mathf.Max(longest, delay + EnterItemDuration);
            }

            // 下层淡入（推荐列表区自身 + 背景 + EmptyTip + Cell 自己 stagger）
            for (int i = 0; i < _enterListGroups.Count; i++)
            {
                CanvasGroup cg = _enterListGroups[i];
                if (cg == null)
                {
                    continue;
                }
                cg.alpha = 0f;
                // All list groups start at 0.18 s and fade in over 0.22 s.
                _enterSequence.Insert(EnterLowerDelay, cg.DOFade(1f, EnterListDuration));
            }

            if (_enterListGroups.Count > 0)
            {
                longest = Mathf.Max(longest, EnterLowerDelay + EnterListDuration);
            }

            // 推荐列表 cell stagger 节奏对齐
            if (_recommendScroll != null)
            {
                // The scroll staggers its own cells from 0.32 s and returns when the last one
                // finishes. That can end the entrance later than the node tweens.
                float scrollEnd = _recommendScroll.PlayEnterStagger(EnterCellDelay, EnterCellStagger);
                longest = Mathf.Max(longest, scrollEnd);
            }

            // 入场期间开启阻断罩，播完后关闭恢复可点
            SetBlockMask(true);
            // The callback runs after every part has ended, including the cell stagger, and then
            // opens the page to clicks again.
            _enterSequence.InsertCallback(longest, OnEnterAnimationFinishedCallback);
        }

        private void OnEnterAnimationFinishedCallback()
        {
            // Clearing first keeps StopEnterAnimation from killing a sequence that has already
            // finished.
            _enterSequence = null;
            SetBlockMask(false);
        }

        /// <summary>强制结束入场动画并把所有节点还原到 HOME / alpha=1（例如关闭页面、快速重开前）。</summary>
        private void StopEnterAnimation()
        {
            if (_enterSequence != null)
            {
                // Kill(false) does not complete the tweens, so the loops below write the home
                // values themselves.
                _enterSequence.Kill(false);
                _enterSequence = null;
            }

            for (int i = 0; i < _enterTargets.Count; i++)
            {
                EnterTarget target = _enterTargets[i];
                if (target.Rect == null || target.Group == null)
                {
                    continue;
                }
                // Resets every cached node even when no entrance ran. This is harmless because the
                // values match.
                target.Rect.anchoredPosition = target.HomePosition;
                target.Rect.localScale = target.HomeScale;
                target.Group.alpha = 1f;
            }

            for (int i = 0; i < _enterListGroups.Count; i++)
            {
                if (_enterListGroups[i] == null)
                {
                    continue;
                }
                _enterListGroups[i].alpha = 1f;
            }

            if (_recommendScroll != null)
            {
                // The cell stagger lives in the scroll component and is stopped separately from
                // the sequence.
                _recommendScroll.StopEnterStagger();
            }

            // 中止 / 关闭：一定关闭阻断罩，避免残留挡住后续页面
            SetBlockMask(false);
        }

        // ─── 筛选（「我的申请」/「我的邀请」为「我的」列表，底部需隐藏刷新按钮）──

        private static bool IsMyListFilter(int filter)
        {
            // "My apply" and "my invite" lists hide the refresh button and use their own requests.
            return filter == FilterMyApply || filter == FilterMyInvite;
        }

        public void OnEventTrigger(RedPointEvent events)
        {
            // Only club red points change the filter dots; other red point types are ignored.
            if (events.Type != RedPointEventType.Club_RedPoint)
            {
                return;
            }
            ApplyInviteRedPoints();
        }

        public void OnEventTrigger(SocietiesEvent events)
        {
            switch (events.Type)
            {
                case SocietiesEventType.OpenInit:
                    // Marks the player as in the lobby on open.
                    Singleton<CacheData>.Inst.SetNowPosition(NowPosition.Lobby);
                    // Closing modals first also ends invite-only mode, which hides the canvas, so
                    // a normal open starts from a clean state.
                    CloseModal();
                    // From here, the first list that matches the filter shows the canvas.
                    _waitingFirstList = true;
                    int requestID = ++_openRequestID;
                    // Starts the timeout tagged with this open's ID.
                    WaitFirstListAsync(requestID).Forget();
                    // Per-open error state is reset so a new open gets fresh retries and a fresh
                    // recheck.
                    _alreadyJoinedRetry = 0;
                    _cancelingClubID = 0;
                    _clubRecheckSent = false;
                    CloseFilterView();
                    ApplyStaticTexts();
                    ApplyInviteRedPoints();
                    // Shows the waiting indicator until the list or an error arrives.
                    WaitingEvent.Trigger(WaitingEventType.StartWaiting);
                    RequestCurrentList();
                    break;
                case SocietiesEventType.CloseInit:
                    CloseView();
                    break;
                case SocietiesEventType.ClubRecheckDone:
                    OnClubRecheckDone();
                    break;
                case SocietiesEventType.SetRecommendList:
                    // A response for a filter the player has since left is dropped. Without this,
                    // an old sort order could overwrite the current list.
                    if (events.SortType != _selectedFilter)
                    {
                        break;
                    }
                    SetRecommendList(events.SocietiesList);
                    _alreadyJoinedRetry = 0;
                    if (_waitingFirstList)
                    {
                        _waitingFirstList = false;
                        // First list of this open: the page appears now, which also plays the
                        // entrance in OnShow.
                        ShowCanvas();
                    }
                    break;
                case SocietiesEventType.SetMyApplyList:
                    // Same gating as the recommend list, keyed on the "my apply" filter.
                    if (_selectedFilter != FilterMyApply)
                    {
                        break;
                    }
                    SetRecommendList(events.SocietiesList);
                    _alreadyJoinedRetry = 0;
                    if (_waitingFirstList)
                    {
                        _waitingFirstList = false;
                        ShowCanvas();
                    }
                    break;
                case SocietiesEventType.SetMyInviteList:
                    // Same gating, keyed on the "my invite" filter.
                    if (_selectedFilter != FilterMyInvite)
                    {
                        break;
                    }
                    SetRecommendList(events.SocietiesList);
                    _alreadyJoinedRetry = 0;
                    if (_waitingFirstList)
                    {
                        _waitingFirstList = false;
                        ShowCanvas();
                    }
                    break;
                case SocietiesEventType.RequestInviteReply:
                    // The reply is started from outside this page (for example, from a list cell)
                    // with the club and the choice.
                    RequestInviteReply(events.Societies, events.Accept);
                    break;
                case SocietiesEventType.InviteReplyDone:
                    // After an invite reply, the modal closes and the current list is fetched
                    // again.
                    CloseModal();
                    RequestCurrentList();
                    break;
                case SocietiesEventType.ShowInviteNotify:
                    OpenInviteNotifyModal(events.InviteNotify);
                    break;
                case SocietiesEventType.RequestCancelApply:
                    RequestCancelApply(events.Societies);
                    break;
                case SocietiesEventType.CancelApplySuccess:
                    // The pending cancel is cleared before CloseModal, so a later error cannot be
                    // matched to this click.
                    _cancelingClubID = 0;
                    CloseModal();
                    TipEvent.Trigger(TipEventType.Fade, SocietiesDefine.TxtCancelApplySuccess);
                    RequestCurrentList();
                    break;
                case SocietiesEventType.SetSearchResult:
                    // Search results replace the shown list whatever the filter is, and leave
                    // _waitingFirstList untouched.
                    SetRecommendList(events.SocietiesList);
                    break;
                case SocietiesEventType.ShowDetail:
                    // Answers from the Detail packet are accepted only for the club last
                    // requested. Other sources open the modal directly.
                    if (events.Packet == ClubGroupPacket.Detail
                        && events.Societies?.ID != _detailRequestedID)
                    {
                        break;
                    }
                    OpenDetailModal(events.Societies);
                    break;
                case SocietiesEventType.ShowCreate:
                    OpenCreateModal();
                    break;
                case SocietiesEventType.JoinSuccess:
                // Both joining and creating lead straight into the club home.
                case SocietiesEventType.CreateSuccess:
                    EnterClubHome(events.ClubID);
                    break;
                case SocietiesEventType.ApplySuccess:
                    // After an apply, the modal closes and the list is fetched again so the club's
                    // applied state is current.
                    CloseModal();
                    RequestCurrentList();
                    break;
                case SocietiesEventType.PacketError:
                    OnPacketError(events.ErrorCode, events.ErrorString, events.Packet);
                    break;
            }
        }

        /// <summary>钱包刷新时，若创建弹窗打开则刷新钻石余额与提交按钮。</summary>
        public void OnEventTrigger(WalletEvent events)
        {
            if (events.Type != WalletEventType.WalletRefresh)
            {
                return;
            }
            // The balance is only refreshed while the create modal is visible. It is read again
            // when the modal opens anyway.
            if (_createModal == null || !_createModal.activeSelf)
            {
                return;
            }
            RefreshDiamond();
            RefreshSubmitState();
        }

        public void OnEventTrigger(BackEvent events)
        {
            if (events.Type != BackEventType.CloseLeague)
            {
                return;
            }
            // Back presses are ignored while this page is hidden.
            if (!IsShow)
            {
                return;
            }
            // Back closes an open modal first; a second press leaves the page.
            if (_modalLayer != null && _modalLayer.activeSelf)
            {
                CloseModal();
                return;
            }
            CloseView();
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();
            // The page nodes are cached first because _recommendScroll is assigned there and
            // initialised further down.
            CacheInitPageNodes();
            CacheCreateModalNodes();
            CacheDetailModalNodes();
            CacheInviteModalNodes();
            // Looked up after the Cache* calls; those methods do not touch these fields.
            _modalLayer = Utilities.Select(RootTransformCache, transform, NodeModalLayer);
            _createModal = Utilities.Select(RootTransformCache, transform, NodeCreateModal);
            _detailModal = Utilities.Select(RootTransformCache, transform, NodeDetailModal);
            _txtCreateModalTitle = SelectText("txt_CreateModalTitle");
            _txtDetailModalTitle = SelectText("txt_DetailModalTitle");
            _createCloseHint = Utilities.Select(RootTransformCache, transform, "txt_CreateCloseHint");
            _detailCloseHint = Utilities.Select(RootTransformCache, transform, "txt_DetailCloseHint");
            // Attaches CloseHintFlash to both hint objects, including when a lookup returned null.
            CloseHintFlash.Attach(_createCloseHint);
            CloseHintFlash.Attach(_detailCloseHint);
            if (_recommendScroll != null)
            {
                _recommendScroll.Initialize();
            }
            // Runs last, so home positions are read after the rest of the UI is set up.
            CacheEnterTargets();
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            BindClick("btn_CloseView", CloseView, SoundType.Cancel);
            BindClick("btn_Create", OpenCreateModal, SoundType.ButtonClick);
            BindClick("btn_Search", OnClickSearch);
            BindClick("btn_QuickJoin", OnClickQuickJoin);
            BindClick("img_ModalMask", CloseModal, SoundType.Cancel);
            BindClick("btn_ModalClose", CloseModal, SoundType.Cancel);
            BindClick("btn_DetailClose", CloseModal, SoundType.Cancel);
            BindClick("btn_InviteClose", CloseModal, SoundType.Cancel);
            BindClick("btn_InviteAccept", OnClickInviteAccept);
            BindClick("btn_InviteDecline", OnClickInviteDecline, SoundType.Cancel);
            // These loops read the counts filled by the Cache* methods, so they bind nothing if
            // those lists are still empty.
            for (int i = 0; i < _flagButtons.Count; i++)
            {
                int index = i;
                // Two-digit names, for example index 7 binds btn_Flag_07.
                BindClick($"btn_Flag_{i:00}", () => { OnClickFlag(index); });
            }
            for (int i = 0; i < _joinButtons.Count; i++)
            {
                int index = i;
                BindClick($"btn_Join_{i}", () => { OnClickJoinType(index); });
            }
            BindClick("btn_Submit", OnClickSubmitCreate);
            BindClick("btn_filter", ToggleFilterView);
            BindClick("btn_Refresh", OnClickRefresh);
            // Clicking the FilterView backdrop closes the menu.
            BindClick("FilterView", CloseFilterView, SoundType.Cancel);
            for (int i = 0; i < FilterOptions.Length; i++)
            {
                int index = i;
                // Each item passes its index, not the filter value. OnFilterChanged maps it
                // through FilterOptions.
                BindClick($"Item_filter_{i}", () => { OnClickFilterItem(index); });
            }
            BindClick("btn_DetailApply", OnClickDetailApply);
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<SocietiesEvent>(this);
            EventMGR.Subscribe<BackEvent>(this);
            EventMGR.Subscribe<WalletEvent>(this);
            EventMGR.Subscribe<RedPointEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<SocietiesEvent>(this);
            EventMGR.UnSubscribe<BackEvent>(this);
            EventMGR.UnSubscribe<WalletEvent>(this);
            EventMGR.UnSubscribe<RedPointEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // Static texts, form, filter menu, modals and an empty list are reset before the
            // canvas is hidden.
            ApplyStaticTexts();
            ResetCreateForm();
            CloseFilterView();
            CloseModal();
            // A null list becomes empty, so the empty tip shows until data arrives.
            SetRecommendList(null);
            HideCanvas();
        }
        private void CacheInitPageNodes()
        {
            _txtBannerTitle = SelectText("txt_BannerTitle");
            _txtBannerSub = SelectText("txt_BannerSub");
            _txtCreateSub = SelectText("txt_CreateSub");
            _txtQuickJoinHint = SelectText("txt_QuickJoinHint");
            _txtCreateTitle = SelectText("txt_CreateTitle");
            _txtCreatePrice = SelectText("txt_CreatePrice");
            GameObject inputSearchObj = Utilities.Select(RootTransformCache, transform, "input_Search");
            _inputSearch = inputSearchObj == null ? null : inputSearchObj.GetComponent<InputField>();
            if (_inputSearch != null)
            {
                // Limits raw characters to 16. OnSearchChanged also trims by display width.
                _inputSearch.characterLimit = 16;
                // RemoveAllListeners keeps a second caching pass from adding the handler twice.
                _inputSearch.onValueChanged.RemoveAllListeners();
                _inputSearch.onValueChanged.AddListener(OnSearchChanged);
            }
            _txtSearchBtn = SelectText("txt_SearchBtn");
            _txtQuickJoin = SelectText("txt_QuickJoin");
            _txtRecommendTitle = SelectText("txt_RecommendTitle");
            GameObject recommendRuleObj = Utilities.Select(RootTransformCache, transform, "img_RecommendRule");
            _recommendRuleRect = recommendRuleObj == null ? null : recommendRuleObj.transform as RectTransform;
            _emptyTip = Utilities.Select(RootTransformCache, transform, "EmptyTip");
            _txtEmptyTip = SelectText("txt_EmptyTip");
            GameObject recommendScrollObj = Utilities.Select(RootTransformCache, transform, "LoopVerticalScroll");
            _recommendScroll = recommendScrollObj == null ? null : recommendScrollObj.GetComponent<SocietiesRecommendLoopScrollInitialize>();
            _btnFilter = Utilities.Select(RootTransformCache, transform, "btn_filter");
            if (_btnFilter != null)
            {
                _btnFilterRect = _btnFilter.transform as RectTransform;
                // The filter row is the button's parent, rebuilt when the label width changes.
                _filterRowRect = _btnFilter.transform.parent as RectTransform;
                // Label and Arrow are direct children looked up by name. A missing child leaves
                // its field null.
                Transform labelTransform = _btnFilter.transform.Find("Label");
                _txtFilterLabel = labelTransform == null ? null : labelTransform.GetComponent<Text>();
                _filterArrow = _btnFilter.transform.Find("Arrow") as RectTransform;
            }
            _filterRedPoint = Utilities.Select(RootTransformCache, transform, "img_FilterRedPoint");
            _filterInviteRedPoint = Utilities.Select(RootTransformCache, transform, "img_FilterInviteRedPoint");

            _btnRefresh = Utilities.Select(RootTransformCache, transform, "btn_Refresh");
            if (_btnRefresh != null)
            {
                _imgRefresh = _btnRefresh.GetComponent<Image>();
                Transform refreshLabel = _btnRefresh.transform.Find("txt_Refresh");
                _txtRefresh = refreshLabel == null ? null : refreshLabel.GetComponent<Text>();
            }
            _filterView = Utilities.Select(RootTransformCache, transform, "FilterView");
            if (_filterView != null)
            {
                // The menu body is the "Content" child; it is the rect that gets moved, not
                // FilterView itself.
                _filterMenuRect = _filterView.transform.Find("Content") as RectTransform;
            }
            // Arrays are sized to FilterOptions even when some items are missing, so indexes stay
            // aligned.
            _filterItemImages = new Image[FilterOptions.Length];
            _filterItemTexts = new Text[FilterOptions.Length];
            for (int i = 0; i < FilterOptions.Length; i++)
            {
                GameObject item = Utilities.Select(RootTransformCache, transform, $"Item_filter_{i}");
                if (item == null)
                {
                    continue;
                }
                _filterItemImages[i] = item.GetComponent<Image>();
                Transform labelTransform = item.transform.Find("Item Label");
                _filterItemTexts[i] = labelTransform == null ? null : labelTransform.GetComponent<Text>();
            }
        }

        private void CacheCreateModalNodes()
        {
            _flagButtons.Clear();
            _flagGlyphs.Clear();
            // Scans up to 20 flag nodes, btn_Flag_00 to btn_Flag_19. The glyph is added even when
            // null, to keep the two lists parallel.
            for (int i = 0; i < 20; i++)
            {
                Image btn = SelectImage($"btn_Flag_{i:00}");
                Text glyph = SelectText($"txt_Flag_{i:00}");
                if (btn == null)
                {
                    continue;
                }
                _flagButtons.Add(btn);
                _flagGlyphs.Add(glyph);
            }
            // Single highlight frame. It is hidden when no flag is selected.
            _flagSelect = Utilities.Select(RootTransformCache, transform, "img_FlagSelect")?.GetComponent<RectTransform>();

            _inputName = Utilities.Select(RootTransformCache, transform, "input_Name")?.GetComponent<InputField>();
            _inputIntro = Utilities.Select(RootTransformCache, transform, "input_Intro")?.GetComponent<InputField>();
            _txtIntroCount = SelectText("txt_IntroCount");
            _txtDiamondOwn = SelectText("txt_DiamondOwn");
            _diamondLayoutRect = Utilities.Select(RootTransformCache, transform, "DiamondLayout")?.GetComponent<RectTransform>();
            _imgSubmitBtn = SelectImage("btn_Submit");
            _txtSubmit = SelectText("txt_Submit");
            _joinButtons.Clear();
            _joinTexts.Clear();
            for (int i = 0; i < CreateJoinTypeCount; i++)
            {
                Image btn = SelectImage($"btn_Join_{i}");
                if (btn == null)
                {
                    continue;
                }
                _joinButtons.Add(btn);
                // The join text is added together with its button, so both lists stay the same
                // length.
                _joinTexts.Add(SelectText($"txt_Join_{i}"));
            }
            if (_inputName != null)
            {
                // The name is limited to 16 characters here and by width in OnNameChanged.
                _inputName.characterLimit = 16;
                _inputName.onValueChanged.RemoveAllListeners();
                _inputName.onValueChanged.AddListener(OnNameChanged);
            }
            if (_inputIntro != null)
            {
                // 200 matches the denominator written by OnIntroChanged.
                _inputIntro.characterLimit = 200;
                _inputIntro.onValueChanged.RemoveAllListeners();
                _inputIntro.onValueChanged.AddListener(OnIntroChanged);
            }
        }

        private void CacheDetailModalNodes()
        {
            _imgDetailFlag = SelectImage("img_DetailFlag");
            _txtDetailFlag = SelectText("txt_DetailFlag");
            // The detail flag wrapper is bound once; OpenDetailModal only calls Apply.
            _detailFlag.Bind(_imgDetailFlag, _txtDetailFlag);
            _txtDetailName = SelectText("txt_DetailName");
            _txtDetailPresident = SelectText("txt_DetailPresident");
            _txtDetailLevel = SelectText("txt_DetailLevel");
            _txtDetailIntro = SelectText("txt_DetailIntro");
            if (_txtDetailIntro != null)
            {
                // Club intros typed by players are shown as literal text, so rich text tags in
                // them are not rendered.
                _txtDetailIntro.supportRichText = false;
            }
            _imgDetailApplyBtn = SelectImage("btn_DetailApply");
            _txtDetailApply = SelectText("txt_DetailApply");
            _detailInfoLabels.Clear();
            _detailInfoValues.Clear();
            // Four grid rows: members, power, join way and evaluation, in the order
            // ApplyDetailInfoGrid writes them.
            for (int i = 0; i < 4; i++)
            {
                Text label = SelectText($"txt_DetailInfoLabel_{i}");
                Text value = SelectText($"txt_DetailInfoValue_{i}");
                // A row with neither label nor value is dropped, and later rows shift up in the
                // list.
                if (label == null && value == null)
                {
                    continue;
                }
                _detailInfoLabels.Add(label);
                _detailInfoValues.Add(value);
            }
        }

        private void CacheInviteModalNodes()
        {
            // InitPage / InviteModal 所在节点（可能 InactiveRoot，与弹窗同域用 Utilities.Select）
            _initPage = Utilities.Select(RootTransformCache, transform, NodeInitPage);
            // The invite modal lives beside the other modals, and its visibility is switched with
            // them.
            _inviteModal = Utilities.Select(RootTransformCache, transform, NodeInviteModal);

            _imgInviteFlag = SelectImage("img_InviteFlag");
            _txtInviteFlagGlyph = SelectText("txt_InviteFlag");
            _inviteFlag.Bind(_imgInviteFlag, _txtInviteFlagGlyph);
            _txtInviteTitle = SelectText("txt_InviteTitle");
            _txtInviteClubName = SelectText("txt_InviteClubName");
            _txtInviteLevel = SelectText("txt_InviteLevel");
            _txtInviteMember = SelectText("txt_InviteMember");
            _txtInviterName = SelectText("txt_InviterName");
            _txtInviteAccept = SelectText("txt_InviteAccept");
            _txtInviteDecline = SelectText("txt_InviteDecline");
            _imgInviterAvatar = SelectImage("img_InviterAvatar");
            if (_imgInviterAvatar != null)
            {
                // Saved so each invite can fall back to this sprite when its avatar is missing or
                // still loading.
                _defaultInviterAvatar = _imgInviterAvatar.sprite;
            }
        }

        private Text SelectText(string node)
        {
            GameObject obj = Utilities.Select(RootTransformCache, transform, node);
            // Returns null when either the node or its Text component is missing; callers go
            // through null-tolerant SetText.
            return obj == null ? null : obj.GetComponent<Text>();
        }

        private Image SelectImage(string node)
        {
            GameObject obj = Utilities.Select(RootTransformCache, transform, node);
            return obj == null ? null : obj.GetComponent<Image>();
        }

        /// <summary>
        /// GetOrAddComponent reuses the click component, so binding again replaces the callback
        /// instead of stacking it. A missing node is skipped.
        /// </summary>
        private void BindClick(string node, Action call, SoundType soundType = SoundType.ButtonClick)
        {
            GameObject obj = Utilities.Select(RootTransformCache, transform, node);
            if (obj == null)
            {
                return;
            }
            ClickEventWithSound click = obj.GetOrAddComponent<ClickEventWithSound>();
            click.SoundType = soundType;
            click.OnClickCall = call;
        }

        /// <summary>
        /// Example: padding 20 and a title 160 wide give x = 20 + 160 + 24 = 204 and width = 20 +
        /// 584 − 204 = 400, so the rule shows. A title 560 wide gives width 0 and hides it.
        /// </summary>
        private void FitRecommendRule()
        {
            if (_recommendRuleRect == null || _txtRecommendTitle == null)
            {
                return;
            }
            HorizontalLayoutGroup layout = _recommendRuleRect.parent != null
                ? _recommendRuleRect.parent.GetComponent<HorizontalLayoutGroup>()
                : null;
            // Without a HorizontalLayoutGroup on the parent, the padding counts as 0.
            float leftPadding = layout != null ? layout.padding.left : 0f;
            float x = leftPadding + _txtRecommendTitle.preferredWidth + RecommendRuleGap;
            float width = leftPadding + RecommendRuleEnd - x;
            bool visible = width >= RecommendRuleMinWidth;


            _recommendRuleRect.gameObject.SetActive(visible);
            if (!visible)
            {
                return;
            }

            _recommendRuleRect.anchoredPosition = new Vector2(x, _recommendRuleRect.anchoredPosition.y);
            _recommendRuleRect.sizeDelta = new Vector2(width, _recommendRuleRect.sizeDelta.y);
        }

        /// <summary>
        /// Runs at init and on every OpenInit, so texts pick up the current localization each time
        /// the page opens.
        /// </summary>
        private void ApplyStaticTexts()
        {
            SetText(_txtBannerTitle, TxtJoinClubTitle);
            SetText(_txtBannerSub, TxtBannerSub);
            SetText(_txtCreateSub, TxtCreateSub);
            SetText(_txtQuickJoinHint, TxtQuickJoinHint);
            SetText(_txtCreateTitle, TxtCreateSocieties);
            // The literal 300 appears in the price text, in the submit label and in
            // RefreshDiamond's colour check; changing one means changing all three.
            SetText(_txtCreatePrice, 300.ToString());
            SetText(_txtSearchBtn, TxtSearch);
            SetText(_txtQuickJoin, TxtQuickJoin);
            SetText(_txtRecommendTitle, TxtRecommend);
            FitRecommendRule();
            SetText(_txtEmptyTip, TxtRecommendEmpty);
            SetText(_txtSubmit, string.Format(TxtCreateCostFormat, 300));
            SetText(_txtCreateModalTitle, TxtCreateSocieties);
            SetText(_txtDetailModalTitle, TxtSocietiesData);
            // These hint lookups run on every call instead of using the cached objects.
            SetText(SelectText("txt_CreateCloseHint"), TxtCloseHint);
            SetText(SelectText("txt_DetailCloseHint"), TxtCloseHint);
            // Also updates the filter label, the refresh button state and the row layout.
            ApplyFilterOptions();
            if (_inputSearch != null)
            {
                Text placeholder = _inputSearch.placeholder as Text;
                if (placeholder != null)
                {
                    placeholder.text = TxtSearchPlaceholder;
                }
            }
            SetText(SelectText("txt_NameLabel"), TxtNameLabel);
            SetText(SelectText("txt_DiamondLabel"), TxtDiamondLabel);
            SetText(SelectText("txt_FlagLabel"), TxtFlagLabel);
            SetText(SelectText("txt_SearchHint"), TxtSearchPlaceholder);
            if (_inputName != null)
            {
                Text namePlaceholder = _inputName.placeholder as Text;
                if (namePlaceholder != null)
                {
                    namePlaceholder.text = TxtNameEmpty;
                }
            }
            SetText(SelectText("txt_JoinLabel"), TxtJoinWay);
            SetText(SelectText("txt_IntroLabel"), TxtIntroLabel);
            SetText(SelectText("txt_DetailIntroLabel"), TxtIntroLabel);
            if (_inputIntro != null)
            {
                Text introPlaceholder = _inputIntro.placeholder as Text;
                if (introPlaceholder != null)
                {
                    introPlaceholder.text = TxtIntroPlaceholder;
                }
            }
            for (int i = 0; i < _joinTexts.Count; i++)
            {
                // Join text i is labelled with (SocietiesJoinType)i, so button order must follow
                // the enum's numeric order.
                SetText(_joinTexts[i], GetJoinTypeLabel((SocietiesJoinType)i));
            }
            // Flag wrappers are created on the first call only; later calls reuse them.
            if (_flagImages.Count == 0)
            {
                for (int i = 0; i < _flagButtons.Count; i++)
                {
                    SocietiesFlagImage flagImage = new SocietiesFlagImage();
                    flagImage.Bind(_flagButtons[i], i < _flagGlyphs.Count ? _flagGlyphs[i] : null);
                    _flagImages.Add(flagImage);
                }
            }
        }

        private static void SetText(Text target, string value)
        {
            if (target == null)
            {
                return;
            }
            target.text = value;
        }

        private static void ShowTip(string locKey)
        {
            // Takes a localization key and shows the translated text as a fading tip.
            TipEvent.Trigger(TipEventType.Fade, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(locKey));
        }

        private static void SetAlpha(Graphic target, float alpha)
        {
            if (target == null)
            {
                return;
            }
            // Only alpha changes; the tint colour is kept.
            Color color = target.color;
            color.a = alpha;
            target.color = color;
        }

        private static string GetJoinTypeLabel(SocietiesJoinType type)
        {
            switch (type)
            {
                case SocietiesJoinType.Free:
                    return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("637");
                case SocietiesJoinType.Review:
                    return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("638");
                // Closed and any other unknown join type share the "join closed" label.
                default:
                    return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyJoinClosed);
            }
        }
        private void SetRecommendList(List<SocietiesInfo> list)
        {
            // The list from the event is kept by reference and sorted in place. The scroll gets a
            // copy in ApplyRecommendFilter.
            _recommendSource = list ?? new List<SocietiesInfo>();
            SortRecommendSource();
            ApplyRecommendFilter();
        }

        private void SortRecommendSource()
        {
            // With fewer than two entries there is nothing to order.
            if (_recommendSource.Count < 2)
            {
                return;
            }
            // List.Sort is not stable, so the incoming index of each entry is kept here to break
            // ties in server order.
            Dictionary<SocietiesInfo, int> serverOrder = new Dictionary<SocietiesInfo, int>(_recommendSource.Count);
            for (int i = 0; i < _recommendSource.Count; i++)
            {
                serverOrder[_recommendSource[i]] = i;
            }
            int filter = _selectedFilter;
            // Free and review filters sort by level, highest first, then by review as a tie-break.
            if (filter == FilterFreeJoin || filter == FilterReviewJoin)
            {
                _recommendSource.Sort(delegate (SocietiesInfo a, SocietiesInfo b)
                {
                    int levelCompare = b.Level.CompareTo(a.Level);
                    if (levelCompare == 0)
                    {
                        return CompareByReview(a, b, serverOrder);
                    }
                    return levelCompare;
                });
                return;
            }
            // Evaluation sorts by review only. The "my" lists keep the order the server sent.
            if (filter == FilterEvaluation)
            {
                _recommendSource.Sort(delegate (SocietiesInfo a, SocietiesInfo b)
                {
                    return CompareByReview(a, b, serverOrder);
                });
            }
        }

        /// <summary>
        /// Example: A (reviewed, 80) comes before B (no review); C (reviewed, 90) comes before A;
        /// two entries at 80 keep their server order.
        /// </summary>
        private static int CompareByReview(SocietiesInfo a, SocietiesInfo b, Dictionary<SocietiesInfo, int> serverOrder)
        {
            if (a.HasLastReview != b.HasLastReview)
            {
                return a.HasLastReview ? -1 : 1;
            }
            int scoreCompare = b.LastReviewScore.CompareTo(a.LastReviewScore);
            if (scoreCompare == 0)
            {
                return serverOrder[a].CompareTo(serverOrder[b]);
            }
            return scoreCompare;
        }
        private void ApplyRecommendFilter()
        {
            // An empty list shows the empty tip with text chosen by the current filter.
            bool hasList = _recommendSource.Count > 0;
            if (_emptyTip != null)
            {
                _emptyTip.SetActive(!hasList);
            }
            if (!hasList)
            {
                SetText(_txtEmptyTip, GetEmptyTipText());
            }
            if (_recommendScroll != null)
            {
                // The scroll gets its own copy, so later sorting of _recommendSource does not
                // reorder what is displayed.
                _recommendScroll.SetListBank(new List<SocietiesInfo>(_recommendSource));
                if (IsShow)
                {
                    // While visible, the new cells stagger in at once with no start delay. While
                    // hidden, the next OnShow plays the full entrance.
                    _recommendScroll.PlayEnterStagger(0f, EnterCellStagger);
                }
            }
        }

        private string GetEmptyTipText()
        {
            // Each "my" list has its own empty text; every other filter uses the recommend one.
            if (_selectedFilter == FilterMyApply)
            {
                return SocietiesDefine.TxtMyApplyEmpty;
            }
            if (_selectedFilter == FilterMyInvite)
            {
                return TxtMyInviteEmpty;
            }
            return TxtRecommendEmpty;
        }

        /// <summary>依当前筛选拉取列表：「我的申请 / 邀请」走独立消息，其余拉取推荐列表。</summary>
        private void RequestCurrentList()
        {
            // The "my" lists use their own requests, and their answers arrive as SetMyApplyList or
            // SetMyInviteList events.
            if (_selectedFilter == FilterMyApply)
            {
                RequestMyApplyList();
                return;
            }
            if (_selectedFilter == FilterMyInvite)
            {
                RequestMyInviteList();
                return;
            }
            RequestRecommendList();
        }

        private void RequestRecommendList()
        {
            // The positive filter value is the sort type; the matching SetRecommendList event
            // carries it back.
            Singleton<ClientSend>.Inst.ClubGroupRecommendList(_selectedFilter);
        }

        private void RequestMyApplyList()
        {
            Singleton<ClientSend>.Inst.ClubGroupApplyList();
        }

        private void RequestMyInviteList()
        {
            Singleton<ClientSend>.Inst.ClubGroupInviteList(string.Empty);
        }

        private void RequestInviteReply(SocietiesInfo info, bool accept)
        {
            // A missing club or an ID of 0 or below sends nothing.
            if (info == null || info.ID <= 0)
            {
                return;
            }
            // 记录待处理的邀请回应（同意 / 拒绝）
            WaitingEvent.Trigger(WaitingEventType.StartWaiting);
            // The pending reply is recorded before the send, so it is already stored when the
            // answer is handled.
            SocietiesCache.SetPendingInviteReply(info.ID, accept);
            Singleton<ClientSend>.Inst.ClubGroupInviteReply(info.ID, accept);
        }

        private void RequestCancelApply(SocietiesInfo info)
        {
            if (info == null || info.ID <= 0)
            {
                return;
            }
            // ID and send time are recorded so OnPacketError can tell this click's error apart
            // from a later one.
            _cancelingClubID = info.ID;
            _cancelingSentAt = Time.unscaledTime;
            WaitingEvent.Trigger(WaitingEventType.StartWaiting);
            Singleton<ClientSend>.Inst.ClubGroupApplyCancel(info.ID);
        }

        // ─── 排序筛选 ─────────────────────────────────────────────────────────

        private void ToggleFilterView()
        {
            // Opens when the view exists and is hidden. With no view node, the menu is set closed.
            SetFilterViewOpen(_filterView != null && !_filterView.activeSelf);
        }

        private void CloseFilterView()
        {
            SetFilterViewOpen(false);
        }

        private void SetFilterViewOpen(bool open)
        {
            if (open)
            {
                // The menu is positioned before it becomes active, so it does not appear at the
                // old spot.
                AlignFilterMenu();
            }
            if (_filterView != null)
            {
                _filterView.SetActive(open);
            }
            if (_filterArrow == null)
            {
                return;
            }
            Vector3 scale = _filterArrow.localScale;
            // The arrow follows the open state even when FilterView is missing.
            scale.y = open ? FilterArrowExpandScaleY : FilterArrowCollapseScaleY;
            _filterArrow.localScale = scale;
        }

        /// <summary>
        /// 依按钮 BtnFilter 的右下角定位菜单 Content：菜单右缘对齐按钮右下角并向右外扩 30 像素，
        /// 再向下偏移 15 像素。按钮世界角点换算到菜单父节点的局部坐标系。
        /// </summary>
        private void AlignFilterMenu()
        {
            if (_filterMenuRect == null || _btnFilterRect == null)
            {
                return;
            }
            // The menu's parent defines the coordinates used. Without a RectTransform parent, the
            // menu stays where it is.
            RectTransform canvasRect = _filterMenuRect.parent as RectTransform;
            if (canvasRect == null)
            {
                return;
            }
            _btnFilterRect.GetWorldCorners(FilterBtnCorners);
            Vector3 btnBottomRight = canvasRect.InverseTransformPoint(FilterBtnCorners[3]);
            Vector3 menuPos = _filterMenuRect.localPosition;
            // Example: menu width 300, pivot x 0.5 and button bottom-right x 200 give x = 200 + 30
            // − 150 = 80, so the right edge lands at 230.
            menuPos.x = btnBottomRight.x + FilterMenuRightOverhang - _filterMenuRect.rect.width * (1f - _filterMenuRect.pivot.x);
            // Example: a button bottom at y −40 puts the menu at y −55.
            menuPos.y = btnBottomRight.y - FilterMenuGap;
            _filterMenuRect.localPosition = menuPos;
        }

        private void OnClickFilterItem(int optionIndex)
        {
            // The menu closes first, then the filter changes and requests data, then the item
            // colours and label are repainted.
            CloseFilterView();
            OnFilterChanged(optionIndex);
            ApplyFilterOptions();
        }

        // ─── 刷新按钮 ────────────────────────────────────────────────────────
        // 刷新有 5 秒冷却；「我的」列表不显示刷新按钮。


        private void ApplyRefreshState()
        {
            if (_btnRefresh == null)
            {
                return;
            }
            // The "my" lists hide the button entirely; other lists show it, dimmed during the
            // cooldown.
            bool showRefresh = !IsMyListFilter(_selectedFilter);
            _btnRefresh.SetActive(showRefresh);
            if (!showRefresh)
            {
                return;
            }
            // 0.55 while cooling, 1 otherwise, applied to both image and text.
            float alpha = IsRefreshCoolingDown ? LockedAlpha : NormalAlpha;
            SetAlpha(_imgRefresh, alpha);
            SetAlpha(_txtRefresh, alpha);
        }

        private bool IsRefreshCoolingDown
        {
            // _lastRefreshTime starts at -float.MaxValue, so the difference is huge and the first
            // refresh is never cooling.
            get { return Time.unscaledTime - _lastRefreshTime < RefreshCooldownSeconds; }
        }

        private void OnClickRefresh()
        {
            // Guard for a hidden button: the "my" lists are never refreshed from here.
            if (IsMyListFilter(_selectedFilter))
            {
                return;
            }
            if (IsRefreshCoolingDown)
            {
                // A refresh during the cooldown shows a tip and sends nothing.
                ShowTip(LocKeyRefreshCooling);
                return;
            }
            // The time is stamped before ApplyRefreshState, so the button dims at once.
            _lastRefreshTime = Time.unscaledTime;
            ApplyRefreshState();
            // Calls the recommend request directly; the "my" lists were excluded above.
            RequestRecommendList();
            // Brings the button back to full alpha once the cooldown has passed.
            RestoreRefreshAfterCooldownAsync().Forget();
        }

        /// <summary>冷却过后重算一次刷新按钮状态；对象已销毁时不再触碰节点。</summary>
        private async UniTaskVoid RestoreRefreshAfterCooldownAsync()
        {
            bool cancelled = await UniTask.Delay(
                TimeSpan.FromSeconds(RefreshCooldownSeconds)).SuppressCancellationThrow();
            // Returns on cancellation, or when this component was destroyed during the wait.
            if (cancelled || this == null)
            {
                return;
            }
            ApplyRefreshState();
        }

        private void OnFilterChanged(int optionIndex)
        {
            // Out-of-range menu indexes are ignored.
            if (optionIndex < 0 || optionIndex >= FilterOptions.Length)
            {
                return;
            }
            int filter = FilterOptions[optionIndex];
            // Picking the current filter plays no sound and sends no request.
            if (_selectedFilter == filter)
            {
                return;
            }
            _selectedFilter = filter;
            // 切换筛选时播放提示音
            SoundEvent.Trigger(SoundEventType.PlaySfx, SceneType.PublicRes, SoundStateType.UI, "SwithClick");
            // Until the answer arrives, the old list stays on screen; the SortType check then
            // drops answers for filters left behind.
            RequestCurrentList();
        }

        private void ApplyFilterOptions()
        {
            if (_filterItemImages == null || _filterItemTexts == null)
            {
                return;
            }
            for (int i = 0; i < FilterOptions.Length; i++)
            {
                // Matches by filter value, so exactly one item is picked when _selectedFilter is
                // one of FilterOptions.
                bool picked = FilterOptions[i] == _selectedFilter;
                if (_filterItemImages[i] != null)
                {
                    _filterItemImages[i].color = picked ? FilterPickedBg : FilterNormalBg;
                }
                if (_filterItemTexts[i] != null)
                {
                    _filterItemTexts[i].text = GetFilterLabel(FilterOptions[i]);
                    _filterItemTexts[i].color = picked ? FilterPickedTxt : FilterNormalTxt;
                }
            }
            SetText(_txtFilterLabel, GetFilterLabel(_selectedFilter));
            ApplyRefreshState();
            // Label text changed its width, so the button and row layout are rebuilt now.
            RebuildFilterRow();
        }

        private void ApplyInviteRedPoints()
        {
            // One pending-invite flag drives both the filter button dot and the invite item dot.
            bool visible = SocietiesCache.HasPendingInvite;
            if (_filterRedPoint != null)
            {
                _filterRedPoint.SetActive(visible);
            }
            if (_filterInviteRedPoint != null)
            {
                _filterInviteRedPoint.SetActive(visible);
            }
        }

        private void RebuildFilterRow()
        {
            if (_btnFilterRect != null)
            {
                // The button is rebuilt before its parent row, so the row sizes from the button's
                // new width.
                LayoutRebuilder.ForceRebuildLayoutImmediate(_btnFilterRect);
            }
            if (_filterRowRect != null)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(_filterRowRect);
            }
        }

        private static string GetFilterLabel(int filter)
        {
            switch (filter)
            {
                case FilterEvaluation:
                    return TxtEvaluation;
                case FilterFreeJoin:
                    return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("637");
                case FilterReviewJoin:
                    return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("638");
                case FilterMyApply:
                    return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("852");
                case FilterMyInvite:
                    return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("868");
                default:
                    // Unknown filter values get an empty label.
                    return string.Empty;
            }
        }

        private void OnClickSearch()
        {
            // The keyword is trimmed; a blank search sends nothing.
            string keyword = _inputSearch != null ? _inputSearch.text.Trim() : string.Empty;
            if (string.IsNullOrEmpty(keyword))
            {
                return;
            }
            WaitingEvent.Trigger(WaitingEventType.StartWaiting);
            Singleton<ClientSend>.Inst.ClubGroupSearch(keyword);
        }

        private void OnClickQuickJoin()
        {
            WaitingEvent.Trigger(WaitingEventType.StartWaiting);
            Singleton<ClientSend>.Inst.ClubGroupQuickJoin();
        }

        private void RequestDetail(long clubID)
        {
            // Skips invalid IDs and the club already requested. CloseModal resets the ID so
            // reopening fetches again.
            if (clubID <= 0 || _detailRequestedID == clubID)
            {
                return;
            }
            _detailRequestedID = clubID;
            Singleton<ClientSend>.Inst.ClubGroupDetail(clubID);
        }

        /// <summary>撤销申请意图是否仍有效（发送后 15 秒内）。</summary>
        private bool IsCancelIntentValid
        {
            // True only while a cancel is pending and less than 15 s have passed since it was
            // sent.
            get { return _cancelingClubID > 0 && Time.unscaledTime - _cancelingSentAt <= CancelIntentValidSeconds; }
        }

        private void OnPacketError(int errorCode, string errString, ClubGroupPacket source)
        {
            if (source == ClubGroupPacket.ApplyCancel)
            {
                // The intent is read and cleared, so a second error cannot use it again.
                long click = IsCancelIntentValid ? _cancelingClubID : 0;
                _cancelingClubID = 0;
                // The application no longer exists: the error is shown and the list is refreshed.
                if (click > 0 && errorCode == ClubGroupError.NotFound)
                {
                    SocietiesErrorText.ShowIfError(errorCode);
                    RequestCurrentList();
                    return;
                }
                // 撤销期间已被通过加入：直接进入社团
                if (click > 0 && errorCode == ErrorAlreadyJoined)
                {
                    // The club accepted the player while the cancel was on its way, so the page
                    // enters that club instead.
                    ClubRoomEnter.Enter(click);
                    EnterClubHome(click);
                    return;
                }
            }
            if (errorCode == ErrorAlreadyJoined)
            {
                // 刚退出社团时服务端状态可能滞后：延迟重试拉取列表
                if (SocietiesLeaveClub.JustLeft && _alreadyJoinedRetry < MaxAlreadyJoinedRetry)
                {
                    _alreadyJoinedRetry++;
                    RetryAfterAlreadyJoinedAsync(_alreadyJoinedRetry).Forget();
                    return;
                }
                // 重新拉取一次自身信息确认所在社团
                if (!_clubRecheckSent)
                {
                    _clubRecheckSent = true;
                    _alreadyJoinedErrString = errString;
                    WaitingEvent.Trigger(WaitingEventType.StartWaiting);
                    Singleton<ClientSend>.Inst.SelfInfo("ClubRecheck");
                    return;
                }
                // A second already-joined error after the recheck shows a message and returns to
                // the lobby.
                _waitingFirstList = false;
                ShowAlreadyJoinedAsync(errString).Forget();
                return;
            }
            // Any other code shows its error text. During the first-list wait the open is also
            // abandoned.
            SocietiesErrorText.ShowIfError(errorCode);
            if (_waitingFirstList)
            {
                _waitingFirstList = false;
                BackToLobby();
            }
        }

        /// <summary>自身信息重新拉取完成：已有社团则进入，否则提示已加入并返回大厅。</summary>
        private void OnClubRecheckDone()
        {
            // Ignores recheck results this page did not ask for.
            if (!_clubRecheckSent)
            {
                return;
            }
            // Read after self info was fetched again; a positive ID means the player is in a club.
            long clubID = SocietiesDefine.MyClubID;
            if (clubID > 0)
            {
                WaitingEvent.Trigger(WaitingEventType.EndWaiting);
                _waitingFirstList = false;
                // Room entry comes before the page switch into the club home.
                ClubRoomEnter.Enter(clubID);
                EnterClubHome(clubID);
            }
            else
            {
                WaitingEvent.Trigger(WaitingEventType.EndWaiting);
                _waitingFirstList = false;
                ShowAlreadyJoinedAsync(_alreadyJoinedErrString).Forget();
            }
        }
        /// <summary>首个列表等待超时后清除等待标记。</summary>
        private async UniTaskVoid WaitFirstListAsync(int requestID)
        {
            // SafeGetDestroyToken cancels the wait if this object is destroyed, and cancellation
            // returns quietly.
            bool cancelled = await UniTask.Delay(OpenTimeoutMs,
                cancellationToken: SafeGetDestroyToken()).SuppressCancellationThrow();
            if (cancelled)
            {
                return;
            }
            // A later OpenInit has bumped the ID, so this timer no longer applies.
            if (requestID != _openRequestID)
            {
                return;
            }
            // The timeout only drops the flag. It neither shows the page nor leaves it, so a late
            // list is then applied without ShowCanvas.
            _waitingFirstList = false;
        }

        private async UniTaskVoid RetryAfterAlreadyJoinedAsync(int attempt)
        {
            WaitingEvent.Trigger(WaitingEventType.StartWaiting);
            const int delayStepMs = RetryDelayStepMs;
            // The wait grows with the attempt number: 300 × attempt ms.
            if (await UniTask.Delay(delayStepMs * attempt).SuppressCancellationThrow()
                || this == null)
            {
                return;
            }
            // Uses the current filter, which may have changed during the wait.
            RequestCurrentList();
        }

        private async UniTaskVoid ShowAlreadyJoinedAsync(string errString)
        {
            // Without a message box service the page leaves straight away.
            CanvasMessageBox messageBox = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>();
            if (messageBox == null)
            {
                BackToLobby();
                return;
            }
            string text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyAlreadyJoined);
            // Waits for the player to press OK before leaving.
            await messageBox.ShowOKWindowResult(string.Empty, text, false);
            // The component can be destroyed during the await, so nothing is touched after that.
            if (this == null)
            {
                return;
            }
            BackToLobby();
        }

        private void BackToLobby()
        {
            // Modals close first, so invite-only state is also cleared before the canvas hides.
            CloseModal();
            SocietiesBgm.RestoreLobby();
            HideCanvas();
            // The lobby is told to navigate, and the position cache is set to Lobby to match.
            LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Lobby);
            Singleton<CacheData>.Inst.SetNowPosition(NowPosition.Lobby);
        }

        /// <summary>加入 / 创建成功后直接进入社团主页。</summary>
        private void EnterClubHome(long clubID)
        {
            CloseModal();
            HideCanvas();
            // Modals close and this canvas hides before the club info page opens.
            SocietiesEntry.OpenInfo(clubID);
        }

        private void CloseView()
        {
            CloseModal();
            // 还原大厅 BGM
            SocietiesBgm.RestoreLobby();
            // Unlike BackToLobby, a user close also sends ClubQuit to the server.
            Singleton<ClientSend>.Inst.ClubQuit();
            LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Lobby);
            Singleton<CacheData>.Inst.SetNowPosition(NowPosition.Lobby);
            HideCanvas();
        }

        // ─── 弹窗 ─────────────────────────────────────────────────────────────

        private void OpenCreateModal()
        {
            // The modals are exclusive: the create modal is turned on and the other two off.
            if (_modalLayer != null) _modalLayer.SetActive(true);
            if (_createModal != null) _createModal.SetActive(true);
            if (_detailModal != null) _detailModal.SetActive(false);
            if (_inviteModal != null) _inviteModal.SetActive(false);
            // Hints follow the modal flags, so they are synced after every switch.
            SyncModalCloseHints();
            // Each open starts with an empty form and the default flag and join type.
            ResetCreateForm();
        }

        private void OpenDetailModal(SocietiesInfo info)
        {
            if (info == null) return;

            // Must run before _detailTarget is replaced, because the previous target is the source
            // of the review copy.
            CarryOverLastReview(info, _detailTarget);
            _detailTarget = info;
            // A list click opens with list data and asks for detail. The answer reopens the modal
            // for the same ID, and this call then skips as a repeat.
            RequestDetail(info.ID);

            _detailFlag.Apply(info.Flag);
            SetText(_txtDetailName, info.Name);
            SetText(_txtDetailPresident, TxtPresident + " " + info.PresidentName);
            SetText(_txtDetailLevel, string.Format("Lv.{0}", info.Level));
            // An empty intro shows the "no intro" text.
            SetText(_txtDetailIntro, string.IsNullOrEmpty(info.Intro) ? TxtNoIntro : info.Intro);
            ApplyDetailInfoGrid(info);
            ApplyDetailApplyButton(info);

            if (_modalLayer != null) _modalLayer.SetActive(true);
            if (_createModal != null) _createModal.SetActive(false);
            if (_detailModal != null) _detailModal.SetActive(true);
            if (_inviteModal != null) _inviteModal.SetActive(false);
            SyncModalCloseHints();
        }

        /// <summary>详情数据缺少评价时沿用之前同一社团的评价快照。</summary>
        private static void CarryOverLastReview(SocietiesInfo info, SocietiesInfo previous)
        {
            // Copies only when the new data lacks a review, the previous data is the same club,
            // and it had one.
            if (info.HasLastReview || previous == null || previous.ID != info.ID || !previous.HasLastReview)
            {
                return;
            }
            info.HasLastReview = true;
            info.LastReviewScore = previous.LastReviewScore;
            info.LastReviewGrade = previous.LastReviewGrade;
        }

        /// <summary>详情面板 4 行信息：成员 / 社团战力 / 加入方式 / 评价（无评价显示「—」）。</summary>
        private void ApplyDetailInfoGrid(SocietiesInfo info)
        {
            string[] labels = new string[]
            {
                TxtMemberCount,
                TxtSocietiesScore,
                TxtJoinWay,
                TxtEvaluation,
            };
            // values[1] is left null because the power row is filled by SocietiesPowerText.
            string[] values = new string[]
            {
                info.MemberLabel,
                null,
                GetJoinTypeLabel(info.JoinType),
                info.HasLastReview ? info.LastReviewGrade : NoReview,
            };
            // Bounded by both arrays, so fewer grid rows in the prefab simply show fewer fields.
            for (int i = 0; i < _detailInfoLabels.Count && i < labels.Length; i++)
            {
                SetText(_detailInfoLabels[i], labels[i]);
                if (i == DetailPowerIndex)
                {
                    SocietiesPowerText.ApplyFullOrAbbrev(_detailInfoValues[i], info.ClubPower);
                }
                else
                {
                    SetText(_detailInfoValues[i], values[i]);
                }
            }
        }

        private void ApplyDetailApplyButton(SocietiesInfo info)
        {
            bool canSubmit = CanSubmitApply(info);
            string text;
            // An applied club shows the cancel text, whatever its join type.
            if (info.IsApplied)
            {
                text = SocietiesDefine.TxtCancelApply;
            }
            else if (info.JoinType == SocietiesJoinType.Closed)
            {
                text = GetJoinTypeLabel(SocietiesJoinType.Closed);
            }
            else
            {
                // Free clubs show the join text, review clubs the apply text.
                text = info.JoinType == SocietiesJoinType.Free ? TxtJoinSocieties : TxtApplyJoin;
            }
            if (_txtDetailApply != null)
            {
                _txtDetailApply.text = text;
            }
            // Only the look changes; a click on a greyed button still reaches OnClickDetailApply,
            // which shows the reason.
            ApplySubmitLook(_imgDetailApplyBtn, _txtDetailApply, canSubmit);
        }

        /// <summary>
        /// 不可申请时的提示：分数不足「650」；成员已满「649」；其余为加入关闭「639」。
        /// </summary>
        private static string ApplyBlockedLocKey(SocietiesInfo info)
        {
            if (info == null)
            {
                return LocKeyJoinClosed;
            }
            // The score check comes first, so a club that is both full and out of reach reports
            // the score.
            if (info.ApplyState == SocietiesApplyState.ScoreNotEnough)
            {
                return LocKeyScoreNotEnough;
            }
            if (info.ApplyState == SocietiesApplyState.MemberFull || info.IsFull)
            {
                return LocKeyMemberFull;
            }
            return LocKeyJoinClosed;
        }

        /// <summary>
        /// 申请按钮可用条件：已申请（可撤销），或可申请且未关闭、未满员。
        /// </summary>
        private static bool CanSubmitApply(SocietiesInfo info)
        {
            // && binds tighter than ||: an applied club is always enabled (it can be cancelled);
            // otherwise it must allow applying, be open and not be full.
            return info != null && (info.IsApplied
                || info.CanApply && info.JoinType != SocietiesJoinType.Closed && !info.IsFull);
        }

        private void CloseModal()
        {
            // Clearing this lets the same club's detail be requested again the next time it opens.
            _detailRequestedID = 0;
            if (_modalLayer != null) _modalLayer.SetActive(false);
            if (_createModal != null) _createModal.SetActive(false);
            if (_detailModal != null) _detailModal.SetActive(false);
            if (_inviteModal != null) _inviteModal.SetActive(false);
            SyncModalCloseHints();
            _detailTarget = null;
            // The invite target is cleared, so a late avatar load no longer matches and is
            // dropped.
            _inviteTarget = null;
            // 仅为受邀弹窗打开的界面：关闭弹窗时一并关闭
            if (_inviteNotifyOnly)
            {
                // When the canvas was shown only for an invite, closing the modal hides the canvas
                // too.
                CloseInviteNotifyOnlyView();
            }
        }

        private void OpenInviteNotifyModal(SocietiesInviteNotify data)
        {
            // An invite with no club data is ignored.
            if (data?.Club == null)
            {
                return;
            }
            // Set before binding, so the avatar loader captures this invite as its target.
            _inviteTarget = data.Club;
            BindInviteModal(data);

            // 界面未打开时只显示受邀弹窗，隐藏 InitPage
            if (!IsShow && !_waitingFirstList)
            {
                _inviteNotifyOnly = true;
                if (_initPage != null)
                {
                    _initPage.SetActive(false);
                }
                ShowCanvas();
            }
            // The invite modal is turned on and the other modals off.
            if (_modalLayer != null) _modalLayer.SetActive(true);
            if (_createModal != null) _createModal.SetActive(false);
            if (_detailModal != null) _detailModal.SetActive(false);
            if (_inviteModal != null) _inviteModal.SetActive(true);
            SyncModalCloseHints();
        }

        // ─── 关闭提示 ─────────────────────────────────────────────────────────

        private void SyncModalCloseHints()
        {
            if (_createCloseHint != null)
            {
                // The create modal has its own hint; the detail hint covers the invite modal as
                // well.
                _createCloseHint.SetActive(_createModal != null && _createModal.activeSelf);
            }
            if (_detailCloseHint != null)
            {
                _detailCloseHint.SetActive((_detailModal != null && _detailModal.activeSelf)
                    || (_inviteModal != null && _inviteModal.activeSelf));
            }
        }

        private void BindInviteModal(SocietiesInviteNotify data)
        {
            SocietiesInfo info = data.Club;
            _inviteFlag.Apply(info.Flag);
            SetText(_txtInviteClubName, info.Name);
            // The level is shown as "LV n", a different format from the detail modal's "Lv.n".
            SetText(_txtInviteLevel, string.Format("LV {0}", info.Level));
            SetText(_txtInviteMember, info.MemberLabel);
            SetText(_txtInviterName, data.InviterName);
            SetText(_txtInviteAccept, TxtInviteAccept);
            SetText(_txtInviteDecline, TxtInviteDecline);
            string title = TxtInviteTitleFormat;
            // The club name is inserted only when the localized title has a {0} slot; otherwise
            // the text is used as is.
            if (!string.IsNullOrEmpty(title) && title.Contains("{0}"))
            {
                title = string.Format(title, info.Name);
            }
            SetText(_txtInviteTitle, title);
            UpdateInviterAvatar(data.InviterIcon);
        }

        private void UpdateInviterAvatar(int icon)
        {
            if (_imgInviterAvatar == null)
            {
                return;
            }
            // The default sprite is reset first, so a failed or skipped load does not leave the
            // previous inviter's face.
            _imgInviterAvatar.sprite = _defaultInviterAvatar;
            // Icons of 0 or below keep the default.
            if (icon <= 0)
            {
                return;
            }
            // An icon with no skin in CharacterTable keeps the default.
            if (Singleton<CharacterTable>.Inst.FindSkinByID(icon) == 0)
            {
                return;
            }
            // Captures the current invite, so a load that finishes after another invite arrives is
            // dropped.
            SocietiesInfo bound = _inviteTarget;
            Singleton<ResourceService>.Inst.GetAvatarSprite($"{icon}", delegate (Sprite sprite)
            {
                if (this == null || _imgInviterAvatar == null)
                {
                    return;
                }
                // 邀请目标已切换或加载失败时不覆盖头像
                if (_inviteTarget != bound || sprite == null)
                {
                    return;
                }
                _imgInviterAvatar.sprite = sprite;
            });
        }

        private void OnClickInviteAccept()
        {
            // Uses the invite shown in the modal. After CloseModal the target is null and the
            // request is skipped.
            RequestInviteReply(_inviteTarget, true);
        }

        private void OnClickInviteDecline()
        {
            RequestInviteReply(_inviteTarget, false);
        }

        /// <summary>关闭仅受邀弹窗的界面：恢复 InitPage 并隐藏画布。</summary>
        private void CloseInviteNotifyOnlyView()
        {
            // The flag is cleared before HideCanvas, so later opens behave normally.
            _inviteNotifyOnly = false;
            if (_initPage != null)
            {
                _initPage.SetActive(true);
            }
            HideCanvas();
        }

        // ─── 创建 ─────────────────────────────────────────────────────────────

        private void ResetCreateForm()
        {
            // Resets to flag 0 and the Free join type.
            _selectedFlag = 0;
            _selectedJoinType = (int)SocietiesJoinType.Free;
            if (_inputName != null) _inputName.text = string.Empty;
            if (_inputIntro != null) _inputIntro.text = string.Empty;
            // Called directly so the counter shows "0 / 200" even when the text was already empty
            // and no change event fired.
            OnIntroChanged(string.Empty);
            RefreshFlagPick();
            RefreshJoinPick();
            RefreshDiamond();
            RefreshSubmitState();
        }

        private void OnClickFlag(int index)
        {
            // The index comes from the button binding. MoveFlagSelect hides the frame when it is
            // out of range.
            _selectedFlag = index;
            RefreshFlagPick();
        }

        private void OnClickJoinType(int index)
        {
            _selectedJoinType = index;
            RefreshJoinPick();
        }

        /// <summary>刷新旗帜图与选取态。</summary>
        private void RefreshFlagPick()
        {
            for (int i = 0; i < _flagButtons.Count; i++)
            {
                if (_flagButtons[i] == null)
                {
                    continue;
                }
                if (i < _flagImages.Count)
                {
                    // Each button shows flag i, so the flag id equals the button index.
                    _flagImages[i].Apply(i);
                }
                // Per-button pick markers are turned off; the shared _flagSelect frame marks the
                // choice instead.
                GameObject pick = _flagButtons[i].transform.Find("img_FlagPick")?.gameObject;
                if (pick != null)
                {
                    pick.SetActive(false);
                }
            }
            MoveFlagSelect();
        }

        /// <summary>把全局选择框移动到当前选中的旗帜上。</summary>
        private void MoveFlagSelect()
        {
            if (_flagSelect == null)
            {
                return;
            }
            // A negative, out-of-range or destroyed selection hides the frame.
            bool hasTarget = _selectedFlag >= 0 && _selectedFlag < _flagButtons.Count
                && _flagButtons[_selectedFlag] != null;
            _flagSelect.gameObject.SetActive(hasTarget);
            if (!hasTarget)
            {
                return;
            }
            // 先重建布局，再取按钮位置
            RectTransform containerRect = _flagSelect.parent as RectTransform;
            if (containerRect != null)
            {
                // The layout is rebuilt first, so the button positions are final before the frame
                // is moved.
                LayoutRebuilder.ForceRebuildLayoutImmediate(containerRect);
            }
            RectTransform btn = _flagButtons[_selectedFlag].rectTransform;
            // The button's rect centre is converted to world space and the frame is centred on it.
            _flagSelect.position = btn.TransformPoint(btn.rect.center);
            // Moving the frame to the first sibling draws it behind the flag buttons.
            _flagSelect.SetAsFirstSibling();
        }

        private static readonly Color JoinTxt = new Color32(0x35, 0x35, 0x35, 0xFF);
        private static readonly Color SubmitTxt = new Color32(0x35, 0x35, 0x35, 0xFF);
        private static readonly Color SubmitDisableTxt = new Color32(0x96, 0x9E, 0xA1, 0xFF);
        private static readonly Color DiamondEnoughTxt = new Color32(0x12, 0x12, 0x12, 0xFF);
        private static readonly Color DiamondLackTxt = new Color32(0xD6, 0x1F, 0x28, 0xFF);


        private void RefreshJoinPick()
        {
            for (int i = 0; i < _joinButtons.Count; i++)
            {
                // Picked and normal states differ by sprite only; the text colour is the same for
                // both.
                Sprite target = i == _selectedJoinType ? _sprJoinPicked : _sprJoinNormal;
                if (_joinButtons[i] != null && target != null)
                {
                    _joinButtons[i].sprite = target;
                }
                if (_joinTexts.Count > i && _joinTexts[i] != null)
                {
                    _joinTexts[i].color = JoinTxt;
                }
            }
        }

        private void OnSearchChanged(string value)
        {
            if (_inputSearch == null)
            {
                return;
            }
            // Setting text fires onValueChanged again, so the return leaves the width check to the
            // next call with the cleaned text.
            string noEmoji = SocietiesDefine.StripEmoji(value);
            if (!string.Equals(noEmoji, value))
            {
                _inputSearch.text = noEmoji;
                return;
            }
            // Width is measured by SocietiesDefine, not by character count; up to 16 is kept.
            if (SocietiesDefine.GetNameWidth(value) <= 16)
            {
                return;
            }
            _inputSearch.text = SocietiesDefine.TrimNameToWidth(value);
        }

        private void OnNameChanged(string value)
        {
            // Without an input field the submit state is still refreshed, and it reads an empty
            // name.
            if (_inputName == null)
            {
                RefreshSubmitState();
                return;
            }
            string noEmoji = SocietiesDefine.StripEmoji(value);
            if (!string.Equals(noEmoji, value))
            {
                _inputName.text = noEmoji;
                return;
            }
            // Trimming re-enters this handler with the shorter text, and that pass refreshes the
            // submit state.
            if (SocietiesDefine.GetNameWidth(value) > 16)
            {
                _inputName.text = SocietiesDefine.TrimNameToWidth(value);
                return;
            }
            RefreshSubmitState();
        }

        private void OnIntroChanged(string value)
        {
            // Counts characters, for example "abc" shows "3 / 200". Null counts as 0.
            SetText(_txtIntroCount, string.Format("{0} / {1}", (value ?? string.Empty).Length, 200));
        }

        private void RefreshDiamond()
        {
            long owned = SocietiesDefine.GetOwnedDiamond();
            // Invariant "N0" groups digits, for example 12345 shows as "12,345".
            SetText(_txtDiamondOwn, owned.ToString("N0", CultureInfo.InvariantCulture));
            if (_txtDiamondOwn != null)
            {
                // The balance switches to the lack colour below 300.
                _txtDiamondOwn.color = owned >= 300 ? DiamondEnoughTxt : DiamondLackTxt;
            }
            if (_diamondLayoutRect != null)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(_diamondLayoutRect);
            }
        }

        private void RefreshSubmitState()
        {
            // Submit looks enabled only with a valid name and enough diamonds; the join type and
            // intro are not checked here.
            bool enable = IsNameValid(_inputName != null ? _inputName.text : string.Empty)
                && SocietiesDefine.HasEnoughDiamondForCreate();
            ApplySubmitLook(_imgSubmitBtn, _txtSubmit, enable);
        }

        /// <summary>提交按钮的可用 / 置灰外观。</summary>
        private static void ApplySubmitLook(Image image, Text label, bool enable)
        {
            if (image != null)
            {
                image.color = new Color(1f, 1f, 1f, enable ? 1f : SubmitDisabledAlpha);
            }
            if (label != null)
            {
                label.color = enable ? SubmitTxt : SubmitDisableTxt;
            }
        }

        private static bool IsNameValid(string name)
        {
            return SocietiesDefine.ValidateName(name) == SocietiesNameResult.Valid;
        }

        /// <summary>校验社团名称，不通过时给出提示。</summary>
        private static bool CheckCreateName(string name)
        {
            // Unlike IsNameValid, this shows a tip for the failing reason.
            switch (SocietiesDefine.ValidateName(name))
            {
                case SocietiesNameResult.Valid:
                    return true;
                case SocietiesNameResult.InvalidChar:
                    TipEvent.Trigger(TipEventType.Fade, TxtInvalidName);
                    return false;
                case SocietiesNameResult.SensitiveWord:
                    TipEvent.Trigger(TipEventType.Fade, TxtSensitiveName);
                    return false;
                default:
                    // Other results are split by trimmed width: over 16 gets the too-long tip,
                    // anything else the empty-name tip.
                    bool overLimit = SocietiesDefine.GetNameWidth((name ?? string.Empty).Trim()) > 16;
                    TipEvent.Trigger(TipEventType.Fade, overLimit ? TxtNameTooLong : TxtNameEmpty);
                    return false;
            }
        }

        private void OnClickSubmitCreate()
        {
            // The name is trimmed before checking and sending, so spaces at either end are not
            // sent.
            string name = _inputName != null ? _inputName.text.Trim() : string.Empty;
            if (!CheckCreateName(name))
            {
                return;
            }
            // Not enough diamonds shows a tip and then asks whether to open the store.
            if (!SocietiesDefine.HasEnoughDiamondForCreate())
            {
                TipEvent.Trigger(TipEventType.Fade, TxtDiamondNotEnough);
                ConfirmTopUpAsync().Forget();
                return;
            }
            // 社团简介为选填项，填写时需通过内容过滤
            string intro = _inputIntro != null ? _inputIntro.text : string.Empty;
            // TryFilterMessage writes its filtered text back into intro, and that version is what
            // gets sent.
            if (!string.IsNullOrEmpty(intro) && !Singleton<NameValidator>.Inst.TryFilterMessage(intro, out intro))
            {
                TipEvent.Trigger(TipEventType.Fade, TxtInvalidContent);
                return;
            }
            WaitingEvent.Trigger(WaitingEventType.StartWaiting);
            // The flag index is turned into a badge ID, and the join type index is sent as is.
            Singleton<ClientSend>.Inst.ClubGroupCreate(name, SocietiesFlagDefine.BadgeIdOf(_selectedFlag), _selectedJoinType, CreateScoreThreshold, intro);
        }

        /// <summary>钻石不足时询问是否前往商店购买钻石。</summary>
        private async UniTaskVoid ConfirmTopUpAsync()
        {
            CanvasMessageBox messageBox = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>();
            if (messageBox == null)
            {
                return;
            }
            string content = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyTopUpAsk);
            MessageBox.BoxResult result = await messageBox.ShowSubmitWindowResult(
                TxtResourceLack,
                content,
                string.Empty, string.Empty,
                true, false, false, true, string.Empty, false, false);
            // The component may be gone after the dialog.
            if (this == null)
            {
                return;
            }
            // Nothing happens unless the player confirmed and the page is still shown.
            if (result != MessageBox.BoxResult.Confirm || !IsShow)
            {
                return;
            }
            // Diamonds may have arrived while the dialog was open; the page then stays.
            if (SocietiesDefine.HasEnoughDiamondForCreate())
            {
                return;
            }

            // 离开社团界面并打开商店
            CloseModal();
            SocietiesBgm.RestoreLobby();
            HideCanvas();
            WaitingEvent.Trigger(WaitingEventType.StartWaiting);
            Singleton<UICreationService>.Inst.OpenStore(StoreTarget.BuyDiamond);
        }

        private void OnClickDetailApply()
        {
            if (_detailTarget == null)
            {
                return;
            }
            // An applied club cancels instead of applying.
            if (_detailTarget.IsApplied)
            {
                RequestCancelApply(_detailTarget);
                return;
            }
            // A blocked apply shows the reason chosen by ApplyBlockedLocKey.
            if (!CanSubmitApply(_detailTarget))
            {
                ShowTip(ApplyBlockedLocKey(_detailTarget));
                return;
            }
            WaitingEvent.Trigger(WaitingEventType.StartWaiting);
            Singleton<ClientSend>.Inst.ClubGroupApply(_detailTarget.ID);
        }

        #region 文案

        /// <summary>
        /// Each text property looks up its localized string on every access, so a language switch
        /// shows after the next ApplyStaticTexts.
        /// </summary>
        private static string TxtCreateSocieties => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("632");
        private static string TxtCloseHint => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("825");
        private static string TxtSearch => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("633");
        private static string TxtRecommend => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("634");
        private static string TxtApplyJoin => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("635");
        private static string TxtSearchPlaceholder => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("640");
        private static string TxtJoinWay => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("647");
        private static string TxtIntroLabel => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("655");
        /// <summary>
        /// Uses the first key and falls back to the second when the first is empty.
        /// </summary>
        private static string TxtIntroPlaceholder
        {
            get
            {
                string hint = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8504");
                return string.IsNullOrEmpty(hint)
                    ? MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("593")
                    : hint;
            }
        }
        private static string TxtEvaluation => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("707");
        private static string TxtPresident => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("659");
        private static string TxtMemberCount => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("663");
        private static string TxtSocietiesScore => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("657");
        private static string TxtNoIntro => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("748");
        private static string TxtRecommendEmpty => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("746");
        private static string TxtMyInviteEmpty => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("851");
        private static string TxtInviteTitleFormat => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("838");
        private static string TxtInviteAccept => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("839");
        private static string TxtInviteDecline => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("840");
        private static string TxtQuickJoin => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("775");
        private static string TxtSocietiesData => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("742");
        /// <summary>
        /// Uses SocietiesBossDefine.Msg with an id and a fallback literal instead of
        /// LocalizationMGR directly.
        /// </summary>
        private static string TxtResourceLack => SocietiesBossDefine.Msg(8324, "資源不足");

        private static string TxtDiamondNotEnough => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("644");
        private static string TxtInvalidContent => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("751");
        private static string TxtInvalidName => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("642");
        private static string TxtNameTooLong => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("518");
        /// <summary>
        /// Shares its key with TxtSearchPlaceholder, so both show the same text.
        /// </summary>
        private static string TxtNameEmpty => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("640");
        /// <summary>
        /// Joins two localized strings with a full-width colon.
        /// </summary>
        private static string TxtNameLabel => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("113") + "：" + TxtNameTooLong;
        private static string TxtSensitiveName => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("455");
        private static string TxtBannerSub => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("773");
        private static string TxtCreateCostFormat => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("643");
        private static string TxtCreateSub => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("856");
        private static string TxtQuickJoinHint => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("857");
        private static string TxtJoinSocieties => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("637");
        private static string TxtJoinClubTitle => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("858");
        private static string TxtDiamondLabel => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("31916");
        private static string TxtFlagLabel => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("31917");

        #endregion
    }
}
