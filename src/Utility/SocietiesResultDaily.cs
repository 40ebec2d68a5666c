/*
 * Builds and runs the day or week club boss result panel on top of a prefab. The constructor finds
 * the prefab nodes by name and adds runtime objects: the result word image, a streak, an HP gauge,
 * a badge shine, spotlights and confetti. Apply reads the game data (card type, the local player's
 * result, boss HP) and sets the mode, the rank, the gauge and the text positions. ApplyHeader then
 * uses the IsWeekBoss value that Apply set, so Apply must run first. PlayEntrance builds one
 * DOTween sequence from that state and records its start time, which ShowRewardArea needs to time
 * the reward count-ups. Reset and StopEntrance put everything back to its resting pose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DG.Tweening;
using Lobby;
using QUAMEDOR;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 클럽 보스전 결과 화면의 일간/주간 보스 결과 패널(등급 배지, HP 게이지,
    /// 데미지 카운트업, 등장 연출)을 구성한다.
    /// </summary>
    public sealed class SocietiesResultDaily
    {
        /// <summary>
        /// Set by Apply from the card game type; ApplyHeader and the entrance steps branch on it.
        /// </summary>
        public bool IsWeekBoss { get; private set; }

        /// <summary>
        /// True for week boss results and for club boss results, since a week boss also counts as a
        /// club boss.
        /// </summary>
        public bool IsClubBoss { get; private set; }

        // 등급 미집계: 등급 카드 대신 요구 문구만 표시하는 경우 true.
        public bool HideRewardCards { get; private set; }

        /// <summary>
        /// The local player's rank from Apply. Any value of 0 or below means unreached, which hides
        /// the reward cards and skips the badge shine.
        /// </summary>
        public int Rank { get; private set; }

        /// <summary>
        /// True only on day boss results whose panel and rank box are active by their own flags;
        /// InsertBadgeStamp uses it to decide whether to run the stamp.
        /// </summary>
        public bool HasRankBadge => !IsWeekBoss
            && _resultDaily != null && _resultDaily.activeSelf
            && _imgRankBox != null && _imgRankBox.activeSelf;

        /// <summary>
        /// The rank box object itself, which is null when the prefab has no such node.
        /// </summary>
        public GameObject RankBadgeNode => _imgRankBox;
        /// <summary>
        /// Node names passed to Utilities.Select, so they must match the prefab's object names.
        /// </summary>
        private const string NodeResultDaily = "ResultDaily";
        private const string NodeImgTitleBar = "img_OverTitle";
        private const string NodeTxtBoxTitle = "txt_ResultBoxTitle";
        private const string NodeImgRankBox = "img_ChallengeRankBox";
        private const string NodeImgRankBadge = "img_ChallengeRankBadge";
        private const string NodeTxtRankLetter = "txt_ChallengeResultRank";
        private const string NodeTxtUnreached = "txt_ChallengeResultUnreached";
        private const string NodeTxtDetail = "txt_ChallengeResultDetail";
        private const string NodeTxtWeekDamageLabel = "txt_WeekDamageLabel";
        private const string NodeTxtWeekDamageValue = "txt_WeekDamageValue";
        private const string NodeTxtRewardRequirement = "txt_RewardRequirement";
        private const string NodeSpineTitle = "spine_title";
        private const string NodeImgFinishTitle = "img_FinishTitle";

        /// <summary>
        /// Anchored Y values for the detail and unreached texts when no gauge is shown. Apply
        /// chooses between these and the gauge variants below.
        /// </summary>
        private const float DetailYRanked = -190f;
        private const float DetailYUnranked = -162f;
        private const float UnreachedYNoGauge = -285f;

        /// <summary>
        /// With the gauge shown, the texts sit higher. For example, ranked detail moves from -190
        /// to -110.5.
        /// </summary>
        private const float DetailYRankedWithGauge = -110.5f;
        private const float DetailYUnrankedWithGauge = -85.5f;
        private const float UnreachedYWithGauge = -187f;
        /// <summary>
        /// Name of the gauge object that BuildHpGauge creates under the ResultDaily panel.
        /// </summary>
        private const string NodeHpGauge = "HpGauge";
        /// <summary>
        /// Horizontal offset of the gauge from the panel's top-centre anchor.
        /// </summary>
        private const float GaugeCenterX = 135f;

        /// <summary>
        /// Gauge layout in pixels, measured down from the gauge top. Letters span 0 to 34, ticks 30
        /// to 74 and the track 38 to 66. The 3-pixel inset leaves a fill area 544 wide and 22 tall.
        /// </summary>
        private const float GaugeTop = 268f;
        private const float GaugeWidth = 550f;
        private const float GaugeLetterHeight = 34f;
        private const float GaugeLetterWidth = 56f;
        private const int GaugeLetterFontSize = 26;
        private const float GaugeTrackTop = 38f;
        private const float GaugeTrackHeight = 28f;
        private const float GaugeTrackInset = 3f;
        private const float GaugeTickWidth = 4f;
        private const float GaugeTickTop = 30f;
        private const float GaugeTickHeight = 44f;

        private const string NodeImgResultWord = "img_ResultWord";

        /// <summary>
        /// Pads are in source sprite pixels (962 wide) and are scaled to the 590-wide display in
        /// ApplyResultWord.
        /// </summary>
        const float ResultWordSourceWidth = 962f;
        const float ResultWordWidth = 590f;
        const float ResultWordHeight = 177f;
        const float ResultWordVisibleLeft = 9f;
        const float ResultWordOverlap = 19f;
        const float ResultWordPadVictory = 4f;
        const float ResultWordPadDefeat = 27f;
        const float ResultWordPadFinish = 16f;
        /// <summary>
        /// The marker rect is 28 by 14 (width plus 2 pad per side, height plus gap). The rotated
        /// square's diagonal equals the 24-pixel marker width.
        /// </summary>
        const float GaugeMarkerWidth = 24f;
        const float GaugeMarkerHeight = 12f;
        const float GaugeMarkerGap = 2f;
        const int GaugeLetterOutlineSamples = 2;
        const float GaugeMarkerOutlinePad = 2f;

        /// <summary>
        /// The parent of the ResultFraction node becomes the effects container.
        /// </summary>
        private const string NodeResultFraction = "ResultFraction";
        private const string NodeResultAward = "ResultAward";
        private const string NodeScaledContentWrapper = "ScaledContentWrapper";
        /// <summary>
        /// Design resolution, used to turn the spotlight's top-left design coordinates into
        /// centre-origin local coordinates.
        /// </summary>
        private const float DesignWidth = 1080f;
        private const float DesignHeight = 2400f;
        /// <summary>
        /// The word starts 520 to the left at 1.5 scale and tilted 6 degrees. It fades in over 0.42
        /// × 0.7 = 0.294 seconds.
        /// </summary>
        private const float WordSlamDuration = 0.42f;
        private const float WordSlamOffsetX = -520f;
        private const float WordSlamScale = 1.5f;
        private const float WordSlamRotation = 6f;
        private const float WordSlamFadeRatio = 0.7f;
        /// <summary>
        /// The streak starts at 0.05 s and runs 0.5 s from 700 left to 600 right of its rest point.
        /// Its fade peaks at 0.9 alpha after 0.2 s.
        /// </summary>
        private const float StreakDelay = 0.05f;
        private const float StreakDuration = 0.5f;
        private const float StreakFromX = -700f;
        private const float StreakToX = 600f;
        private const float StreakPeakAlpha = 0.9f;
        private const float StreakPeakRatio = 0.4f;
        private const float StreakWidth = 1500f;
        private const float StreakHeight = 16f;
        private const float StreakAboveBox = 72f;
        /// <summary>
        /// The panel pops from 0.82 scale, starting at 0.28 s and finishing at 0.62 s.
        /// </summary>
        private const float PanelPopDelay = 0.28f;
        private const float PanelPopDuration = 0.34f;
        private const float PanelPopFromScale = 0.82f;
        /// <summary>
        /// The badge stamps in from 2.3 scale and 14 degrees at 0.66 s, fading in during the first
        /// 0.2 s.
        /// </summary>
        private const float StampDelay = 0.66f;
        private const float StampDuration = 0.4f;
        private const float StampFromScale = 2.3f;
        private const float StampRotation = 14f;
        /// <summary>
        /// The first shine starts at 1.4 s and repeats every 2.6 s. Each sweep takes 0.35 × 2.6 =
        /// 0.91 s, and the shine size and travel are fractions of the badge size.
        /// </summary>
        private const float ShineFirstDelay = 1.4f;
        private const float ShineInterval = 2.6f;
        private const float ShineSweepRatio = 0.35f;
        private const float ShineAlpha = 0.55f;
        private const float ShineWidthRatio = 0.34f;
        private const float ShineHeightRatio = 0.86f;
        private const float ShineTravelRatio = 0.75f;
        /// <summary>
        /// The HP run ends at 1.25 s and the week damage run at 1.4 s. The reward count-ups start
        /// 0.06 s after whichever run ended.
        /// </summary>
        private const float HpRunDelay = 0.6f;
        private const float HpRunDuration = 0.65f;
        private const float WeekDamageRunDelay = 0.6f;
        private const float WeekDamageRunDuration = 0.8f;
        private const float RewardRunGap = 0.06f;
        private const float RewardRunDuration = 0.45f;
        private const float LetterPunchScale = 0.4f;
        private const float LetterPunchDuration = 0.25f;
        /// <summary>
        /// Confetti starts at 1 s. Spotlights fade up to 0.42 alpha between 1.1 s and 1.6 s.
        /// </summary>
        private const float ConfettiDelay = 1f;
        private const float SpotDelay = 1.1f;
        private const float SpotDuration = 0.5f;
        private const float SpotAlpha = 0.42f;
        private const float SpotWidth = 180f;
        private const float SpotHeight = 680f;
        private const float SpotBottomCenterX = 200f;
        private const float SpotBottomY = 2240f;

        /// <summary>
        /// Colours of the gauge track, of the zone to the right of the first threshold, of the fill
        /// and of the ticks.
        /// </summary>
        static readonly Color GaugeTrackColor = new Color32(53, 53, 53, 255);
        static readonly Color GaugeUnrankedZoneColor = new Color32(99, 105, 115, 255);
        static readonly Color GaugeFillColor = new Color32(237, 121, 108, 255);
        static readonly Color GaugeTickColor = Color.white;

        // 눈금 라벨 색: 현재 등급=주황 / 지나간 등급=흰색 / 미달=회색.
        static readonly Color GaugeLetterActiveColor = new Color32(244, 156, 34, 255);
        static readonly Color GaugeLetterColor = new Color32(132, 148, 163, 255);
        /// <summary>
        /// Fixed size applied only when a badge comes from the spriteRankBadges array; the shine
        /// size is also derived from it.
        /// </summary>
        static readonly Vector2 RankBadgeSize = new Vector2(294f, 256f);
        static readonly Color GaugeMarkerColor = new Color32(43, 47, 54, 255);

        /// <summary>
        /// One outline colour for all gauge pieces; letters and shapes use the same offset.
        /// </summary>
        static readonly Color GaugeOutlineColor = Color.black;
        static readonly Vector2 GaugeLetterOutlineDistance = new Vector2(2f, -2f);
        static readonly Vector2 GaugeShapeOutlineDistance = new Vector2(2f, -2f);

        // 지나간 등급 글자는 흰색으로 칠한다.
        static readonly Color GaugeLetterPassedColor = Color.white;

        /// <summary>
        /// One spotlight is built per entry, giving three beams: upright and tilted 27 degrees each
        /// way.
        /// </summary>
        static readonly float[] SpotRotations = { 0f, 27f, -27f };
        /// <summary>
        /// Its alpha is replaced by 0 when built and faded up to SpotAlpha during the win effects.
        /// </summary>
        static readonly Color SpotColor = new Color32(255, 246, 214, 255);

        /// <summary>
        /// Prefab nodes resolved once in the constructor. Any of them may be null when the prefab
        /// lacks the node, so uses go through null checks or the null-tolerant helpers.
        /// </summary>
        private readonly GameObject _resultDaily;
        private readonly Image _imgTitleBar;
        private readonly Text _txtBoxTitle;
        private readonly GameObject _imgRankBox;
        private readonly Image _imgRankBadge;
        private readonly GameObject _txtRankLetter;
        private readonly Text _txtUnreached;
        private readonly Text _txtDetail;
        private readonly Text _txtWeekDamageLabel;
        private readonly Text _txtWeekDamageValue;
        private readonly Text _txtRewardRequirement;
        private readonly SkeletonGraphic _spineTitle;
        private readonly GameObject _imgFinishTitle;
        private readonly Sprite _spriteTitleBarDay;
        private readonly Sprite _spriteTitleBarWeek;
        private readonly Sprite _spriteResultWordDay;
        private readonly Sprite _spriteResultWordWeek;
        /// <summary>
        /// Left pad of the day result word, picked per canvas: 4 on the victory canvas and 27
        /// otherwise.
        /// </summary>
        private readonly float _resultWordPadDay;
        /// <summary>
        /// Indexed by rank. Index 0 is the fallback for unreached or out-of-range ranks.
        /// </summary>
        private readonly Sprite[] _spriteRankBadges;
        private Image _imgResultWord;
        private RectTransform _hpGauge;
        private RectTransform _hpGaugeFill;
        private RectTransform _hpGaugeUnrankedZone;
        private RectTransform _hpGaugeMarker;
        /// <summary>
        /// Parallel lists where the same index refers to the same threshold. EnsureGaugeMarks only
        /// ever grows them, and ApplyHpGauge hides the extra entries.
        /// </summary>
        private readonly List<RectTransform> _hpGaugeTicks = new List<RectTransform>();
        private readonly List<Text> _hpGaugeLetters = new List<Text>();
        /// <summary>
        /// Grade thresholds in hundredths of a percent, so 5000 means 50%. When this is null,
        /// SetGaugeHp only records the value.
        /// </summary>
        private int[] _gaugeThreshold;
        /// <summary>
        /// Final HP percent from Apply, or -1 when there was no HP text; -1 skips the HP count-up.
        /// </summary>
        private int _hpPercent = -1;
        /// <summary>
        /// Last percent drawn, so ShowHp can skip repeats. -1 forces the next draw.
        /// </summary>
        private int _hpShown = -1;
        /// <summary>
        /// Passed state of each letter from the last draw, so a punch fires only when a letter
        /// first becomes passed.
        /// </summary>
        private bool[] _letterPassed = new bool[0];
        /// <summary>
        /// Final week damage for the count-up. It is -1 unless the week panel was shown.
        /// </summary>
        private long _weekDamage = -1;

        /// <summary>
        /// Parent of the ResultFraction node. The detached result word, the streak and the win
        /// effect order all depend on it.
        /// </summary>
        private readonly RectTransform _fxContainer;
        /// <summary>
        /// Parent of the title bar image; the result word is placed against its top-left corner.
        /// </summary>
        private readonly RectTransform _boxTop;
        private readonly GameObject _resultAward;
        private readonly bool _isVictoryCanvas;
        /// <summary>
        /// Resting local position computed by ApplyResultWord. The slam animates back to it and
        /// StopEntrance restores it.
        /// </summary>
        private Vector3 _wordRestPos;
        private RectTransform _streak;
        private SocietiesResultFxGraphic _streakGraphic;
        private Vector3 _streakRestPos;
        private SocietiesResultFxGraphic _badgeShine;
        private RewardConfettiGraphic _confettiBack;
        private RewardConfettiGraphic _confettiFront;
        private readonly List<SocietiesResultFxGraphic> _spotlights = new List<SocietiesResultFxGraphic>();
        /// <summary>
        /// Both sequences are killed by StopEntrance. The shine loop runs on its own so it can
        /// outlive the entrance.
        /// </summary>
        private Sequence _entrance;
        private Sequence _shineLoop;
        /// <summary>
        /// Time.time when PlayEntrance ran. -1 means no entrance, and ArmRewardCountUp then does
        /// nothing.
        /// </summary>
        private float _entranceStartTime = -1f;
        /// <summary>
        /// Seconds after the entrance start at which the reward count-ups begin.
        /// </summary>
        private float _rewardRunDelay;

        /// <summary>
        /// Build order matters: _fxContainer and _boxTop must exist before BuildResultWord,
        /// _resultDaily before BuildHpGauge, and _imgRankBadge before BuildBadgeShine.
        /// </summary>
        public SocietiesResultDaily(Dictionary<string, GameObject> cache, Transform root,
            Sprite spriteTitleBarDay, Sprite spriteTitleBarWeek,
            Sprite spriteResultWordDay, Sprite spriteResultWordWeek,
            bool isVictoryCanvas, Sprite[] spriteRankBadges)
        {
            _resultDaily = Utilities.Select(cache, root, NodeResultDaily);
            _imgTitleBar = Utilities.Select(cache, root, NodeImgTitleBar)?.GetComponent<Image>();
            _txtBoxTitle = Utilities.Select(cache, root, NodeTxtBoxTitle)?.GetComponent<Text>();
            _imgRankBox = Utilities.Select(cache, root, NodeImgRankBox);
            _imgRankBadge = Utilities.Select(cache, root, NodeImgRankBadge)?.GetComponent<Image>();
            _txtRankLetter = Utilities.Select(cache, root, NodeTxtRankLetter);
            _txtUnreached = Utilities.Select(cache, root, NodeTxtUnreached)?.GetComponent<Text>();
            _txtDetail = Utilities.Select(cache, root, NodeTxtDetail)?.GetComponent<Text>();
            _txtWeekDamageLabel = Utilities.Select(cache, root, NodeTxtWeekDamageLabel)?.GetComponent<Text>();
            _txtWeekDamageValue = Utilities.Select(cache, root, NodeTxtWeekDamageValue)?.GetComponent<Text>();
            _txtRewardRequirement = Utilities.Select(cache, root, NodeTxtRewardRequirement)?.GetComponent<Text>();
            _spineTitle = Utilities.Select(cache, root, NodeSpineTitle)?.GetComponent<SkeletonGraphic>();
            _imgFinishTitle = Utilities.Select(cache, root, NodeImgFinishTitle);

            _spriteTitleBarDay = spriteTitleBarDay;
            _spriteTitleBarWeek = spriteTitleBarWeek;
            _spriteResultWordDay = spriteResultWordDay;
            _spriteResultWordWeek = spriteResultWordWeek;
            _resultWordPadDay = isVictoryCanvas ? ResultWordPadVictory : ResultWordPadDefeat;
            _spriteRankBadges = spriteRankBadges;
            _isVictoryCanvas = isVictoryCanvas;

            _resultAward = Utilities.Select(cache, root, NodeResultAward);
            // The container is the parent of ResultFraction, not the node itself. It is null when
            // the node is missing or its parent has no RectTransform.
            _fxContainer = Utilities.Select(cache, root, NodeResultFraction)?.transform.parent as RectTransform;
            _boxTop = _imgTitleBar != null ? _imgTitleBar.transform.parent as RectTransform : null;

            BuildResultWord(_boxTop);
            BuildHpGauge();
            BuildBadgeShine();
            // Win effects are built only when the effects container is a direct child of this
            // wrapper.
            BuildWinFx(Utilities.Select(cache, root, NodeScaledContentWrapper)?.transform as RectTransform);
        }

        /// <summary>
        /// Clears the previous result, then fills the panel. The week path shows only the total
        /// damage; the day path sets the rank, badge, gauge and positioned texts.
        /// </summary>
        public void Apply()
        {
            var cardType = CacheData.Inst.GetCardGameType();
            IsWeekBoss = cardType == (int)CommonEnumType.CARD_GAME_TYPE.WEEK_BOSS;
            IsClubBoss = IsWeekBoss || cardType == (int)CommonEnumType.CARD_GAME_TYPE.CLUB_BOSS;

            // 기본값: 이전 판/다른 카드 종류의 결과가 남아 있던 상태 초기화.
            HideRewardCards = false;
            Rank = 0;
            _hpPercent = -1;
            _hpShown = -1;
            _weekDamage = -1;

            // The requirement text stays hidden until ShowRewardArea decides whether it is needed.
            SetActive(_txtRewardRequirement, false);
            // The title is set even when the prefab has no ResultDaily panel.
            SetText(_txtBoxTitle, IsWeekBoss
                ? SocietiesBossDefine.WeekBossResultTitle()
                : SocietiesBossDefine.DayBossResultTitle(
                    GameData.Inst.ClubDayBossID));

            // ResultDaily 패널이 없는 프리팹에서는 건드리지 않는다.
            if (_resultDaily == null) return;

            // A negative value means no damage source was found (no entry for the local player),
            // so the whole panel is hidden.
            long damage = IsWeekBoss ? GetWeekBossDamage() : GetSelfTotalDamage();
            if (damage < 0)
            {
                _resultDaily.SetActive(false);
                return;
            }

            _resultDaily.SetActive(true);
            // The rank letter is always hidden, and the rank box is shown only for day bosses.
            _txtRankLetter?.SetActive(false);
            _imgRankBox?.SetActive(!IsWeekBoss);
            SetActive(_txtWeekDamageLabel, IsWeekBoss);
            SetActive(_txtWeekDamageValue, IsWeekBoss);
            SetActive(_txtDetail, !IsWeekBoss);
            // Hidden until ApplyHpGauge decides whether there is data to show.
            SetActive(_hpGauge, false);

            if (IsWeekBoss)
            {
                SetUnreachedLabel(false);
                SetText(_txtWeekDamageLabel, SocietiesBossDefine.TotalDamageName());
                SetText(_txtWeekDamageValue, SocietiesBossDefine.DamageText(damage));

                // The value text already holds the final damage. _weekDamage only lets
                // PlayEntrance replay it as a count-up.
                _weekDamage = damage;
                return;
            }

            int rank = GetSelfRank();
            Rank = rank;
            var unreached = rank <= 0;
            // An unreached player gets the requirement text instead of reward cards.
            HideRewardCards = unreached;

            // 배지 이미지가 없는 프리팹은 SetRankBadge 안에서 무시.
            SetRankBadge(rank);

            // _hpPercent is set only when HpLeftText returns text, so the HP count-up needs that
            // text. The gauge is still handed the percent directly.
            long hpLeft = GetBossHpLeft();
            long hpMax = GetBossHpMax();
            string hpText = SocietiesBossDefine.HpLeftText(hpLeft, hpMax);
            if (!string.IsNullOrEmpty(hpText))
                _hpPercent = SocietiesBossDefine.HpLeftPercent(hpLeft, hpMax);

            // HP 게이지: Detail 위치를 바꾸기 전에 결정한다
            var gaugeShown = ApplyHpGauge(
                SocietiesBossDefine.HpLeftPercent(hpLeft, hpMax));

            // Picks one of four Y values. For example, unranked with the gauge gives -85.5, and
            // ranked without it gives -190.
            SetAnchoredY(_txtDetail,
                gaugeShown
                    ? (unreached ? DetailYUnrankedWithGauge : DetailYRankedWithGauge)
                    : (unreached ? DetailYUnranked : DetailYRanked));
            SetAnchoredY(_txtUnreached,
                gaugeShown ? UnreachedYWithGauge : UnreachedYNoGauge);

            // Falls back to the damage with invariant thousands separators, e.g. 1234567 becomes
            // "1,234,567".
            SetText(_txtDetail, string.IsNullOrEmpty(hpText)
                ? damage.ToString("N0", CultureInfo.InvariantCulture)
                : hpText);

            SetUnreachedLabel(unreached);
        }

        /// <summary>
        /// Uses the IsWeekBoss value from Apply. When a result word sprite is shown, both the
        /// finish title and the Spine title are hidden. Otherwise the week result shows the finish
        /// title and the day result shows the Spine title, which is toggled by alpha.
        /// </summary>
        public void ApplyHeader()
        {
            var titleBar = IsWeekBoss ? _spriteTitleBarWeek : _spriteTitleBarDay;
            if (_imgTitleBar != null && titleBar != null) _imgTitleBar.sprite = titleBar;

            var hasResultWord = ApplyResultWord();
            _imgFinishTitle?.SetActive(IsWeekBoss && !hasResultWord);
            SetSpineTitleVisible(!IsWeekBoss && !hasResultWord);
        }

        /// <summary>
        /// Arms the reward count-ups first, so they run even when the prefab has no requirement
        /// text.
        /// </summary>
        public void ShowRewardArea()
        {
            ArmRewardCountUp();
            if (_txtRewardRequirement == null) return;

            // Requirement text appears only for unranked results, and only when the define returns
            // a non-empty string.
            var requirement = HideRewardCards
                ? SocietiesBossDefine.RewardRequirementText()
                : string.Empty;
            var hasRequirement = !string.IsNullOrEmpty(requirement);
            if (hasRequirement)
                SetText(_txtRewardRequirement, requirement);
            _txtRewardRequirement.gameObject.SetActive(hasRequirement);
        }

        /// <summary>
        /// Stops any entrance, which restores resting poses, then clears the per-result state and
        /// hides the panel, result word and gauge. The Spine title is made visible again.
        /// </summary>
        public void Reset()
        {
            StopEntrance();
            _entranceStartTime = -1f;

            HideRewardCards = false;
            Rank = 0;
            _hpPercent = -1;
            _weekDamage = -1;

            _resultDaily?.SetActive(false);
            SetActive(_txtRewardRequirement, false);
            // Clearing and disabling the badge makes InsertBadgeStamp skip it until SetRankBadge
            // sets a sprite.
            if (_imgRankBadge != null)
            {
                _imgRankBadge.sprite = null;
                _imgRankBadge.enabled = false;
            }
            SetText(_txtDetail, string.Empty);
            SetText(_txtWeekDamageValue, string.Empty);
            _imgFinishTitle?.SetActive(false);
            SetActive(_imgResultWord, false);
            SetActive(_hpGauge, false);
            SetSpineTitleVisible(true);
        }

        /// <summary>
        /// Builds one timeline from the state Apply left. Starting poses are applied at once, so
        /// nothing shows at rest before moving. Order: word slam at 0, streak at 0.05, panel pop at
        /// 0.28, numbers at 0.6, stamp at 0.66, confetti at 1.0, spotlights at 1.1, shine at 1.4.
        /// </summary>
        public void PlayEntrance(RectTransform panel, CanvasGroup panelGroup)
        {
            StopEntrance();
            _entranceStartTime = Time.time;

            var seq = DOTween.Sequence();
            if (panel != null)
            {
                // Links the sequence's lifetime to the panel object.
                seq.SetLink(panel.gameObject);
                panel.localScale = Vector3.one * PanelPopFromScale;
                seq.Insert(PanelPopDelay, panel.DOScale(Vector3.one, PanelPopDuration).SetEase(Ease.OutBack));
            }

            if (panelGroup != null)
            {
                panelGroup.alpha = 0f;
                seq.Insert(PanelPopDelay, panelGroup.DOFade(1f, PanelPopDuration).SetEase(Ease.OutQuad));
            }

            InsertWordSlam(seq);
            InsertBadgeStamp(seq);
            // InsertNumberRun returns 0 when nothing counts up, which puts the reward start at
            // 0.06 s.
            var runEnd = InsertNumberRun(seq);
            // For example, an HP run ending at 1.25 s gives a reward delay of 1.31 s, and a week
            // run gives 1.46 s.
            _rewardRunDelay = runEnd + RewardRunGap;
            if (_isVictoryCanvas)
                InsertWinFx(seq);

            _entrance = seq;
        }

        /// <summary>
        /// Walks from the rank box up to, but not including, canvasRoot and turns on raycasts and
        /// interaction for every CanvasGroup on the way. If canvasRoot is not an ancestor, the walk
        /// goes to the top of the hierarchy.
        /// </summary>
        public void EnableInput(Transform canvasRoot)
        {
            if (_imgRankBox == null) return;

            for (var node = _imgRankBox.transform; node != null && node != canvasRoot; node = node.parent)
            {
                var group = node.GetComponent<CanvasGroup>();
                if (group == null) continue;
                group.blocksRaycasts = true;
                group.interactable = true;
            }
        }

        /// <summary>
        /// Returns the first player entry whose account matches the local user. Returns null when
        /// there is no result, no player list or no match.
        /// </summary>
        public static Player GetSelfResult()
        {
            var tableResult = GameData.Inst.TableResultInfo;
            if (tableResult?.Players == null) return null;

            foreach (var player in tableResult.Players)
            {
                if (player.Account != GameData.Inst.UserPlayerData.Account) continue;
                return player;
            }

            return null;
        }

        /// <summary>
        /// The text is filled only when showing; hiding leaves the old text in place.
        /// </summary>
        private void SetUnreachedLabel(bool show)
        {
            if (_txtUnreached == null) return;
            if (show) SetText(_txtUnreached, SocietiesBossDefine.UnreachedName());
            _txtUnreached.gameObject.SetActive(show);
        }

        /// <summary>
        /// Prefers a badge from the constructor array and gives it the fixed badge size. Otherwise
        /// it loads a score icon by the rank's sprite name and leaves the size unchanged. The image
        /// is disabled when neither source yields a sprite.
        /// </summary>
        private void SetRankBadge(int rank)
        {
            if (_imgRankBadge == null) return;

            var sprite = GetHexBadge(rank);
            if (sprite != null)
                _imgRankBadge.rectTransform.sizeDelta = RankBadgeSize;
            else
                sprite = ResourceService.Inst.GetScoreIcon(
                    SocietiesBossDefine.RankBadgeSpriteName(rank));

            _imgRankBadge.sprite = sprite;
            _imgRankBadge.preserveAspect = true;
            _imgRankBadge.enabled = sprite != null;
        }

        /// <summary>
        /// Ranks from 0 to length minus 1 use their own index; anything else uses index 0. With
        /// five sprites, rank 7 or -1 both give sprite 0.
        /// </summary>
        private Sprite GetHexBadge(int rank)
        {
            if (_spriteRankBadges == null || _spriteRankBadges.Length == 0)
                return null;

            var index = rank >= 0 && rank < _spriteRankBadges.Length ? rank : 0;
            return _spriteRankBadges[index];
        }

        /// <summary>
        /// Returns true when the result word is shown. It is placed with its bottom-left corner at
        /// the box top-left plus (leftMargin, -19), so it overlaps the box by 19 pixels. In
        /// container space this corner is converted to the word's centre.
        /// </summary>
        private bool ApplyResultWord()
        {
            if (_imgResultWord == null) return false;

            var word = IsWeekBoss ? _spriteResultWordWeek : _spriteResultWordDay;
            if (word == null)
            {
                // 폴백(주간 보스 "종료" 타이틀).
                _imgResultWord.gameObject.SetActive(false);
                return false;
            }

            var pad = IsWeekBoss ? ResultWordPadFinish : _resultWordPadDay;
            // The pad is scaled to display pixels. Victory day: 9 - 4×590/962 ≈ 6.55; defeat day ≈
            // -7.56; week finish ≈ -0.81.
            var leftMargin = ResultWordVisibleLeft - pad * ResultWordWidth / ResultWordSourceWidth;
            var distance = new Vector2(leftMargin, -ResultWordOverlap);
            _imgResultWord.sprite = word;

            var rect = _imgResultWord.rectTransform;
            // Clears any pose a stopped slam may have left behind.
            rect.localScale = Vector3.one;
            rect.localRotation = Quaternion.identity;
            SetAlpha(_imgResultWord, 1f);

            // Detached layout: works in container space and stores the rest pose for the slam. If
            // the box is not under the container, it falls back to parent anchoring.
            if (IsWordDetached() && TryGetTopLeft(_boxTop, _fxContainer, out var boxTopLeft))
            {
                var point = boxTopLeft + distance + new Vector2(ResultWordWidth, ResultWordHeight) * 0.5f;
                rect.localPosition = new Vector3(point.x, point.y, 0f);
                _wordRestPos = rect.localPosition;

                if (_streak != null)
                {
                    // The streak rests centred over the box, 72 pixels above its top edge.
                    _streakRestPos = new Vector3(
                        boxTopLeft.x + _boxTop.rect.width * 0.5f,
                        boxTopLeft.y + StreakAboveBox, 0f);
                    _streak.localPosition = _streakRestPos;
                    // The streak is moved last first and the word after it, so the word draws
                    // above the streak.
                    _streak.SetAsLastSibling();
                }
                rect.SetAsLastSibling();
            }
            else
            {
                // Anchored to the parent's top-left with a bottom-left pivot, which gives the same
                // corner placement without a conversion.
                rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
                rect.pivot = Vector2.zero;
                rect.anchoredPosition = distance;
                rect.SetAsLastSibling();
            }

            rect.gameObject.SetActive(true);
            return true;
        }

        /// <summary>
        /// True when BuildResultWord parented the word to the effects container rather than to the
        /// box top.
        /// </summary>
        private bool IsWordDetached()
            => _imgResultWord != null
               && _fxContainer != null
               && _imgResultWord.transform.parent == _fxContainer;

        /// <summary>
        /// Creates the hidden result word image. It goes under the effects container when the box
        /// top sits inside it, and otherwise under the box top itself. The streak is created only
        /// in the container case.
        /// </summary>
        private void BuildResultWord(RectTransform boxTop)
        {
            if (boxTop == null) return;

            var attachToPanel = _fxContainer != null && boxTop.IsChildOf(_fxContainer);
            var port = CreateRect(NodeImgResultWord,
                attachToPanel ? _fxContainer : boxTop);
            if (attachToPanel) port.anchorMin = port.anchorMax = new Vector2(0.5f, 0.5f);
            else port.anchorMin = port.anchorMax = new Vector2(0f, 1f);
            port.pivot = attachToPanel ? new Vector2(0.5f, 0.5f) : Vector2.zero;
            port.sizeDelta = new Vector2(ResultWordWidth, ResultWordHeight);

            _imgResultWord = port.gameObject.AddComponent<Image>();
            _imgResultWord.raycastTarget = false;
            _imgResultWord.preserveAspect = true;

            // Stays hidden until ApplyResultWord assigns a sprite.
            port.gameObject.SetActive(false);

            if (!attachToPanel) return;

            _streak = CreateRect("fx_ResultWordStreak", _fxContainer);
            _streak.anchorMin = _streak.anchorMax = new Vector2(0.5f, 0.5f);
            _streak.pivot = new Vector2(0.5f, 0.5f);
            _streak.sizeDelta = new Vector2(StreakWidth, StreakHeight);
            _streakGraphic = _streak.gameObject.AddComponent<SocietiesResultFxGraphic>();
            _streakGraphic.FxShape = SocietiesResultFxGraphic.Shape.Streak;
            _streakGraphic.color = new Color(1f, 1f, 1f, 0f);
            _streak.gameObject.SetActive(false);
        }

        /// <summary>
        /// Adds or reuses a Mask on the badge so the shine is clipped to the badge shape.
        /// showMaskGraphic keeps the badge visible. The shine starts hidden until StartShineLoop
        /// turns it on.
        /// </summary>
        private void BuildBadgeShine()
        {
            if (_imgRankBadge == null) return;

            // 기존 Mask 가 있으면 재사용
            var mask = _imgRankBadge.gameObject.GetComponent<Mask>();
            if (mask == null)
                mask = _imgRankBadge.gameObject.AddComponent<Mask>();
            mask.showMaskGraphic = true;

            // About 100 by 220 pixels (294×0.34 by 256×0.86), centred on the badge.
            var shine = CreateRect("fx_BadgeShine", _imgRankBadge.transform);
            shine.anchorMin = shine.anchorMax = new Vector2(0.5f, 0.5f);
            shine.pivot = new Vector2(0.5f, 0.5f);
            shine.sizeDelta = new Vector2(RankBadgeSize.x * ShineWidthRatio,
                RankBadgeSize.y * ShineHeightRatio);

            _badgeShine = shine.gameObject.AddComponent<SocietiesResultFxGraphic>();
            _badgeShine.FxShape = SocietiesResultFxGraphic.Shape.Shine;
            _badgeShine.color = new Color(1f, 1f, 1f, ShineAlpha);
            shine.gameObject.SetActive(false);
        }

        /// <summary>
        /// Sibling indices are set within the wrapper, so the container must be its direct child.
        /// Each spotlight is inserted at the container's index, which pushes the container later in
        /// the draw order. The beams therefore draw behind the panel. The back confetti goes just
        /// before the container and the front confetti just after it.
        /// </summary>
        private void BuildWinFx(RectTransform wrapper)
        {
            if (wrapper == null || _fxContainer == null
                || _fxContainer.parent != wrapper) return;

            for (var i = 0; i < SpotRotations.Length; i++)
            {
                var spot = CreateRect("fx_Spotlight", wrapper);
                spot.anchorMin = spot.anchorMax = new Vector2(0.5f, 0.5f);
                spot.pivot = new Vector2(0.5f, 0f);
                spot.sizeDelta = new Vector2(SpotWidth, SpotHeight);
                // Converts design point (200, 2240) to centre-origin (-340, -1040). With a
                // bottom-centre pivot, the beams rise from there.
                spot.localPosition = new Vector3(SpotBottomCenterX - DesignWidth * 0.5f,
                    DesignHeight * 0.5f - SpotBottomY, 0f);
                spot.localRotation = Quaternion.Euler(0f, 0f, SpotRotations[i]);
                spot.SetSiblingIndex(_fxContainer.GetSiblingIndex());

                var graphic = spot.gameObject.AddComponent<SocietiesResultFxGraphic>();
                graphic.FxShape = SocietiesResultFxGraphic.Shape.Spotlight;
                graphic.color = new Color(SpotColor.r, SpotColor.g, SpotColor.b, 0f);
                spot.gameObject.SetActive(false);
                _spotlights.Add(graphic);
            }

            _confettiBack = CreateConfetti("fx_ConfettiBack", wrapper, 0, _fxContainer.GetSiblingIndex());
            _confettiFront = CreateConfetti("fx_ConfettiFront", wrapper, 2, _fxContainer.GetSiblingIndex() + 1);
        }

        /// <summary>
        /// Stretches the confetti over the whole wrapper and places it at the given sibling index;
        /// layer 0 is passed for the back and 2 for the front.
        /// </summary>
        private static RewardConfettiGraphic CreateConfetti(string name, RectTransform wrapper,
            int layer, int siblingIndex)
        {
            var rect = CreateRect(name, wrapper);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            rect.SetSiblingIndex(siblingIndex);

            var graphic = rect.gameObject.AddComponent<RewardConfettiGraphic>();
            graphic.Layer = layer;
            graphic.raycastTarget = false;

            return graphic;
        }

        // ---------------------------------------------------------------
        // Entrance Motion
        // ---------------------------------------------------------------

        // 1. 결과 워드 슬램.
        private void InsertWordSlam(Sequence seq)
        {
            if (_imgResultWord == null || !_imgResultWord.gameObject.activeSelf || !IsWordDetached())
                return;

            var rect = _imgResultWord.rectTransform;
            // 시작 자세를 즉시 적용한다.
            rect.localPosition = _wordRestPos + new Vector3(WordSlamOffsetX, 0f, 0f);
            rect.localScale = Vector3.one * WordSlamScale;
            rect.localRotation = Quaternion.Euler(0f, 0f, WordSlamRotation);
            SetAlpha(_imgResultWord, 0f);

            // Move, scale and rotation share one duration and an OutBack overshoot, so the word
            // lands together.
            seq.Insert(0f, rect.DOLocalMove(_wordRestPos, WordSlamDuration).SetEase(Ease.OutBack));
            seq.Insert(0f, rect.DOScale(Vector3.one, WordSlamDuration).SetEase(Ease.OutBack));
            seq.Insert(0f, rect.DOLocalRotate(Vector3.zero, WordSlamDuration).SetEase(Ease.OutBack));
            seq.Insert(0f, _imgResultWord.DOFade(1f, WordSlamDuration * WordSlamFadeRatio));

            // The streak sweeps 1300 pixels between 0.05 s and 0.55 s. It fades up to 0.9 alpha by
            // 0.25 s and back to 0 by 0.55 s, then is hidden.
            if (_streak == null) return;
            _streak.localPosition = _streakRestPos + new Vector3(StreakFromX, 0f, 0f);
            _streakGraphic.color = new Color(1f, 1f, 1f, 0f);
            _streak.gameObject.SetActive(true);
            var peak = StreakDuration * StreakPeakRatio;
            seq.Insert(StreakDelay, _streak.DOLocalMoveX(
                _streakRestPos.x + StreakToX, StreakDuration).SetEase(Ease.Linear));
            seq.Insert(StreakDelay,
                _streakGraphic.DOFade(StreakPeakAlpha, peak));
            seq.Insert(StreakDelay + peak,
                _streakGraphic.DOFade(0f, StreakDuration - peak));
            seq.InsertCallback(StreakDelay + StreakDuration, () => _streak.gameObject.SetActive(false));
        }

        // 2. 등급 배지 스탬프.
        private void InsertBadgeStamp(Sequence seq)
        {
            if (!HasRankBadge || _imgRankBadge == null || !_imgRankBadge.enabled) return;

            var rect = _imgRankBadge.rectTransform;
            rect.localScale = Vector3.one * StampFromScale;
            rect.localRotation = Quaternion.Euler(0f, 0f, StampRotation);
            SetAlpha(_imgRankBadge, 0f);

            seq.Insert(StampDelay, rect.DOScale(Vector3.one, StampDuration).SetEase(Ease.OutBack));
            seq.Insert(StampDelay, rect.DOLocalRotate(Vector3.zero, StampDuration).SetEase(Ease.OutBack));
            seq.Insert(StampDelay, _imgRankBadge.DOFade(1f, StampDuration * 0.5f));

            // The callback starts a separate loop so the shine keeps going after the entrance
            // ends; StopEntrance kills it.
            if (Rank > 0 && _badgeShine != null)
                seq.InsertCallback(ShineFirstDelay, StartShineLoop);
        }

        /// <summary>
        /// Kills any earlier loop so calls don't stack. The shine sweeps from -travel to +travel,
        /// where travel is 0.75 of the badge width: 220.5 for a 294-wide badge. It takes 0.91 s,
        /// waits 1.69 s and repeats without end. The callback snaps it back at the start of each
        /// loop.
        /// </summary>
        private void StartShineLoop()
        {
            _shineLoop?.Kill(false);
            if (_badgeShine == null || _imgRankBadge == null) return;

            var shine = _badgeShine.rectTransform;
            var travel = _imgRankBadge.rectTransform.rect.width * ShineTravelRatio;
            shine.anchoredPosition = new Vector2(-travel, 0f);
            shine.gameObject.SetActive(true);

            _shineLoop = DOTween.Sequence()
                // 시퀀스 수명을 GO 에 연결.
                .SetLink(shine.gameObject)
                .AppendCallback(() => shine.anchoredPosition = new Vector2(-travel, 0f))
                .Append(shine.DOAnchorPosX(travel, ShineSweepRatio * 2.6f).SetEase(Ease.InOutSine))
                .AppendInterval(ShineInterval - ShineSweepRatio * 2.6f)
                .SetLoops(-1);
        }

        // 3. HP / 주간 데미지 카운트업.
        private float InsertNumberRun(Sequence seq)
        {
            if (IsWeekBoss)
            {
                // Skips the run when the week panel was not shown or has no value text.
                if (_weekDamage < 0 || _txtWeekDamageValue == null || !_resultDaily.activeSelf)
                    return 0f;

                var target = _weekDamage;
                var shown = -1L;
                // Writes the text only when the shown value changes, so repeated tween frames cost
                // nothing.
                void Step(long value)
                {
                    if (value == shown) return;
                    shown = value;
                    SetText(_txtWeekDamageValue, SocietiesBossDefine.DamageText(value));
                }

                // Shows 0 at once so the final value is not seen before the run starts.
                Step(0);
                seq.Insert(WeekDamageRunDelay, DOVirtual.Float(0f, 1f, WeekDamageRunDuration,
                    t => Step(t >= 1f ? target : (long)Math.Round((double)target * t))).SetEase(Ease.OutCubic));
                return WeekDamageRunDelay + WeekDamageRunDuration;
            }

            // Skips the run when Apply found no HP text or the panel is hidden.
            if (_hpPercent < 0 || _txtDetail == null || !_resultDaily.activeSelf)
                return 0f;

            // 시작은 바가 꽉 찬 상태(100%).
            var final = Mathf.Clamp(_hpPercent, 0, 100);
            // Draws a full bar with no punches before the run starts.
            ShowHp(100, false);
            // Counts down from 100 to the final value. With a final value of 35 and an eased value
            // of 0.5, it shows round(67.5) = 68.
            seq.Insert(HpRunDelay, DOVirtual.Float(0f, 1f, HpRunDuration,
                    t => ShowHp(Mathf.RoundToInt(100f - (100f - final) * t), true))
                .SetEase(Ease.OutCubic));

            return HpRunDelay + HpRunDuration;
        }

        /// <summary>
        /// The text is built as a percent of 100 so it matches the gauge value being drawn.
        /// </summary>
        private void ShowHp(int hpPercent, bool punch)
        {
            if (hpPercent == _hpShown) return;
            SetText(_txtDetail, SocietiesBossDefine.HpLeftText(hpPercent, 100L));
            SetGaugeHp(hpPercent, punch);
        }

        // ---------------------------------------------------------------

        private void InsertWinFx(Sequence seq)
        {
            if (_confettiBack != null || _confettiFront != null)
                seq.InsertCallback(ConfettiDelay, () =>
                {
                    PlayConfetti(_confettiBack);
                    PlayConfetti(_confettiFront);
                });

            foreach (var spot in _spotlights)
            {
                spot.color = new Color(SpotColor.r, SpotColor.g, SpotColor.b, 0f);
                spot.gameObject.SetActive(true);
                seq.Insert(SpotDelay, spot.DOFade(SpotAlpha, SpotDuration));
            }
        }

        private static void PlayConfetti(RewardConfettiGraphic confetti)
        {
            if (confetti == null) return;
            confetti.gameObject.SetActive(true);
            confetti.Play(1);
        }

        /// <summary>
        /// Passes the time left until the reward start. For example, an entrance at 10.0 s with a
        /// delay of 1.31 s, armed at 10.5 s, gives 0.81. Inactive reward items are included. The
        /// delay can be negative if arming comes late.
        /// </summary>
        private void ArmRewardCountUp()
        {
            if (_entranceStartTime < 0f || _resultAward == null) return;

            var delay = _entranceStartTime + _rewardRunDelay - Time.time;
            foreach (var item in _resultAward.GetComponentsInChildren<ResultAwardItem>(true))
                item.ArmCountUp(delay, RewardRunDuration);
        }

        /// <summary>
        /// Kills without completing, so every animated property is set back to rest by hand: word
        /// pose and alpha, badge pose and alpha, and letter scales. Effects are hidden or stopped.
        /// </summary>
        private void StopEntrance()
        {
            _entrance?.Kill(false);
            _entrance = null;
            _shineLoop?.Kill(false);
            _shineLoop = null;

            if (_imgResultWord != null)
            {
                var rect = _imgResultWord.rectTransform;
                rect.localScale = Vector3.one;
                rect.localRotation = Quaternion.identity;
                if (IsWordDetached())
                    rect.localPosition = _wordRestPos;
                SetAlpha(_imgResultWord, 1f);
            }

            if (_streak != null)
                _streak.gameObject.SetActive(false);

            if (_imgRankBadge != null)
            {
                var badge = _imgRankBadge.rectTransform;
                badge.localScale = Vector3.one;
                badge.localRotation = Quaternion.identity;
                SetAlpha(_imgRankBadge, 1f);
            }

            if (_badgeShine != null)
                _badgeShine.gameObject.SetActive(false);

            foreach (var letter in _hpGaugeLetters)
            {
                letter.rectTransform.DOKill(false);
                letter.rectTransform.localScale = Vector3.one;
            }

            _confettiBack?.Stop();
            _confettiFront?.Stop();
            foreach (var spot in _spotlights)
                spot.gameObject.SetActive(false);
        }

        /// <summary>
        /// Takes the node's rect top-left in its own space and adds each localPosition up to the
        /// container, ignoring scale and rotation. For example, xMin -100 and yMax 50 with
        /// positions (10, 20) and (0, 300) give (-90, 370). Returns false when the container is not
        /// an ancestor.
        /// </summary>
        private static bool TryGetTopLeft(RectTransform node, Transform container, out Vector2 point)
        {
            point = Vector2.zero;
            if (node == null || container == null) return false;

            var rect = node.rect;
            point = new Vector2(rect.xMin, rect.yMax);
            Transform current = node;
            for (; current != null && current != container; current = current.parent)
                point += (Vector2)current.localPosition;

            return current == container;
        }

        private static void SetAlpha(Graphic graphic, float alpha)
        {
            if (graphic == null) return;
            var color = graphic.color;
            color.a = alpha;
            graphic.color = color;
        }

        /// <summary>
        /// Children are created in draw order: marker, track, grade zone, fill. Ticks and letters
        /// come later from EnsureGaugeMarks and draw above the fill. The gauge stays hidden until
        /// ApplyHpGauge.
        /// </summary>
        private void BuildHpGauge()
        {
            if (_resultDaily == null) return;

            _hpGauge = CreateRect(NodeHpGauge, _resultDaily.transform);
            _hpGauge.anchorMin = _hpGauge.anchorMax = new Vector2(0.5f, 1f);
            _hpGauge.pivot = new Vector2(0.5f, 1f);
            _hpGauge.anchoredPosition = new Vector2(GaugeCenterX, -GaugeTop);
            _hpGauge.sizeDelta = new Vector2(GaugeWidth, GaugeTrackTop + GaugeTrackHeight);

            _hpGaugeMarker = CreateRect("img_HpMarker", _hpGauge);
            // The marker rect sits just under the track (top at 66). RectMask2D clips the rotated
            // square centred on its bottom edge, leaving an upward triangle whose tip is 2 pixels
            // below the track.
            SetTopLeft(_hpGaugeMarker, 0f, GaugeTrackTop + GaugeTrackHeight,
                GaugeMarkerWidth + GaugeMarkerOutlinePad * 2f, GaugeMarkerHeight + GaugeMarkerGap);
            _hpGaugeMarker.gameObject.AddComponent<RectMask2D>();

            var shape = CreateRect("img_HpMarkerShape", _hpGaugeMarker);
            shape.anchorMin = shape.anchorMax = new Vector2(0.5f, 0f);
            shape.pivot = new Vector2(0.5f, 0.5f);
            shape.anchoredPosition = Vector2.zero;
            var side = GaugeMarkerWidth / Mathf.Sqrt(2f);
            shape.sizeDelta = new Vector2(side, side);
            shape.localRotation = Quaternion.Euler(0f, 0f, 45f);
            var shapeImage = shape.gameObject.AddComponent<Image>();
            shapeImage.color = GaugeMarkerColor;
            shapeImage.raycastTarget = false;
            AddGaugeOutline(shape.gameObject, GaugeShapeOutlineDistance, 1);

            CreateGaugeBlock("img_HpTrack", GaugeTrackColor, 0f, GaugeTrackTop, GaugeWidth, GaugeTrackHeight);
            // The zone and fill start with zero width. ApplyHpGauge and SetGaugeHp size them.
            _hpGaugeUnrankedZone = CreateGaugeBlock("img_HpUnrankedZone", GaugeUnrankedZoneColor,
                0f, GaugeTrackTop + GaugeTrackInset, 0f, GaugeTrackHeight - GaugeTrackInset * 2f);
            _hpGaugeFill = CreateGaugeBlock("img_HpFill", GaugeFillColor,
                GaugeTrackInset, GaugeTrackTop + GaugeTrackInset, 0f, GaugeTrackHeight - GaugeTrackInset * 2f);
            _hpGauge.gameObject.SetActive(false);
        }

        /// <summary>
        /// Returns whether the gauge is shown. Apply uses the result to pick text positions. The
        /// gauge is hidden when the percent is negative or the settings table has no thresholds.
        /// </summary>
        private bool ApplyHpGauge(int hpPercent)
        {
            if (_hpGauge == null) return false;

            var thresholds = ClubSettingTable.Inst?.Setting?.MINOR_GRADE_DMG_PCT;
            if (hpPercent < 0 || thresholds == null || thresholds.Length == 0)
            {
                _gaugeThreshold = null;
                _hpGauge.gameObject.SetActive(false);
                return false;
            }

            var trackWidth = GaugeWidth - GaugeTrackInset * 2f;
            _gaugeThreshold = thresholds;

            // The grade zone runs from the first threshold to the track end. A threshold of 8000
            // gives a left edge of 3 + 544×0.8 = 438.2 and a width of 108.8.
            var zoneLeft = GaugeTrackInset + trackWidth * ThresholdRatio(thresholds[0]);
            _hpGaugeUnrankedZone.anchoredPosition = new Vector2(zoneLeft, _hpGaugeUnrankedZone.anchoredPosition.y);
            _hpGaugeUnrankedZone.sizeDelta = new Vector2(
                Mathf.Max(0f, GaugeTrackInset + trackWidth - zoneLeft), _hpGaugeUnrankedZone.sizeDelta.y);

            EnsureGaugeMarks(thresholds.Length);
            for (var i = 0; i < _hpGaugeTicks.Count; i++)
            {
                var visible = i < thresholds.Length;
                _hpGaugeTicks[i].gameObject.SetActive(visible);
                _hpGaugeLetters[i].gameObject.SetActive(visible);
                if (!visible) continue;

                // The X value is clamped to 2 to 548 so the 4-pixel tick stays inside the gauge;
                // the letter is centred on the same X. Threshold 10000 gives x = 547 and tick left
                // = 545.
                var x = Mathf.Clamp(GaugeTrackInset + trackWidth * ThresholdRatio(thresholds[i]),
                    GaugeTickWidth * 0.5f, GaugeWidth - GaugeTickWidth * 0.5f);
                _hpGaugeTicks[i].anchoredPosition = new Vector2(x - GaugeTickWidth * 0.5f, -GaugeTickTop);

                var letter = _hpGaugeLetters[i];
                letter.rectTransform.anchoredPosition = new Vector2(x - GaugeLetterWidth * 0.5f, 0f);
                // Threshold index i is labelled as rank i + 1, which matches the Rank == i + 1
                // test in SetGaugeHp.
                letter.text = SocietiesBossDefine.RankName(i + 1);
            }

            _hpShown = -1;
            // Draws the final value statically. A later PlayEntrance redraws it from 100.
            SetGaugeHp(Mathf.Clamp(hpPercent, 0, 100), false);
            _hpGauge.gameObject.SetActive(true);
            return true;
        }

        /// <summary>
        /// The fill width is hpPercent of 544, and the marker is centred on the fill's right edge.
        /// A letter counts as passed when hpPercent × 100 ≤ its threshold: at 35%, 3500 passes 5000
        /// but not 3000. Own rank is orange once passed or at the final value; other passed letters
        /// are white and the rest grey.
        /// </summary>
        private void SetGaugeHp(int hpPercent, bool punch)
        {
            _hpShown = hpPercent;
            if (_hpGauge == null || _gaugeThreshold == null) return;

            var fillWidth = (GaugeWidth - GaugeTrackInset * 2f) * Mathf.Clamp01(hpPercent / 100f);
            _hpGaugeFill.sizeDelta = new Vector2(fillWidth, _hpGaugeFill.sizeDelta.y);
            if (_hpGaugeMarker != null)
                _hpGaugeMarker.anchoredPosition = new Vector2(
                    GaugeTrackInset + fillWidth - _hpGaugeMarker.sizeDelta.x * 0.5f,
                    _hpGaugeMarker.anchoredPosition.y);

            // Rebuilt with all entries false when the letter count changes.
            if (_letterPassed.Length != _hpGaugeLetters.Count)
                _letterPassed = new bool[_hpGaugeLetters.Count];

            var atFinal = hpPercent == Mathf.Clamp(_hpPercent, 0, 100);
            for (var i = 0; i < _hpGaugeLetters.Count && i < _gaugeThreshold.Length; i++)
            {
                var passed = hpPercent * 100 <= _gaugeThreshold[i];
                var isRank = Rank == i + 1;
                var letter = _hpGaugeLetters[i];
                letter.color = isRank && (passed || atFinal)
                    ? GaugeLetterActiveColor
                    : passed ? GaugeLetterPassedColor : GaugeLetterColor;

                // Punches only during the run, and only on the draw where a letter first passes.
                // DOKill(true) completes any running punch first so its scale resets.
                if (punch && passed && !_letterPassed[i])
                {
                    letter.rectTransform.DOKill(true);
                    letter.rectTransform.DOPunchScale(Vector3.one * LetterPunchScale, LetterPunchDuration, 6, 0.5f)
                        .SetLink(letter.gameObject);
                }

                _letterPassed[i] = passed;
            }
        }

        /// <summary>
        /// Grows the tick and letter lists to at least count and never shrinks them. The letter
        /// font is taken from the unreached text, or from the detail text when that is missing.
        /// </summary>
        private void EnsureGaugeMarks(int count)
        {
            var font = _txtUnreached != null ? _txtUnreached.font
                : _txtDetail != null ? _txtDetail.font : null;

            while (_hpGaugeTicks.Count < count)
            {
                var index = _hpGaugeTicks.Count;
                var tick = CreateGaugeBlock(string.Format("img_HpTick{0}", index), GaugeTickColor,
                    0f, GaugeTickTop, GaugeTickWidth, GaugeTickHeight);
                AddGaugeOutline(tick.gameObject, GaugeShapeOutlineDistance, 1);
                _hpGaugeTicks.Add(tick);

                var letterRect = CreateRect(string.Format("txt_HpGrade{0}", index), _hpGauge);
                SetTopLeft(letterRect, 0f, 0f, GaugeLetterWidth, GaugeLetterHeight);
                var letter = letterRect.gameObject.AddComponent<Text>();
                letter.font = font;
                letter.fontSize = GaugeLetterFontSize;
                letter.fontStyle = FontStyle.Normal;
                letter.alignment = TextAnchor.MiddleCenter;
                letter.horizontalOverflow = HorizontalWrapMode.Overflow;
                letter.verticalOverflow = VerticalWrapMode.Overflow;
                letter.raycastTarget = false;
                AddGaugeOutline(letterRect.gameObject, GaugeLetterOutlineDistance, GaugeLetterOutlineSamples);
                _hpGaugeLetters.Add(letter);
            }
        }

        private static void AddGaugeOutline(GameObject go, Vector2 distance, int samples)
        {
            var outline = go.AddComponent<BoxOutline>();
            outline.effectColor = GaugeOutlineColor;
            outline.effectDistance = distance;
            outline.useGraphicAlpha = true;
            outline.halfSampleCountX = samples;
            outline.halfSampleCountY = samples;
        }

        /// <summary>
        /// 10000 means 100%, and the result is clamped to 0 to 1. For example, 2500 gives 0.25 and
        /// 12000 gives 1.
        /// </summary>
        private static float ThresholdRatio(int threshold)
            => Mathf.Clamp01(threshold / 10000f);

        /// <summary>
        /// Adds a plain non-raycast image under the gauge, placed by top-left coordinates.
        /// </summary>
        private RectTransform CreateGaugeBlock(string name, Color color, float x, float top, float width, float height)
        {
            var rect = CreateRect(name, _hpGauge);
            SetTopLeft(rect, x, top, width, height);
            var image = rect.gameObject.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return rect;
        }

        /// <summary>
        /// The new object takes its parent's layer, and is parented without keeping world position
        /// so its local defaults hold.
        /// </summary>
        private static RectTransform CreateRect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            return rect;
        }

        /// <summary>
        /// Anchors and pivots at the top-left. top is measured downward, so it is negated.
        /// </summary>
        private static void SetTopLeft(RectTransform rect, float x, float top, float width, float height)
        {
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -top);
            rect.sizeDelta = new Vector2(width, height);
        }

        /// <summary>
        /// Changes only alpha, leaving the Spine object active.
        /// </summary>
        private void SetSpineTitleVisible(bool visible)
        {
            if (_spineTitle == null) return;
            var color = _spineTitle.color;
            color.a = visible ? 1f : 0f;
            _spineTitle.color = color;
        }

        /// <summary>
        /// -1 when there is no entry for the local player, which Apply treats as no result.
        /// </summary>
        private static long GetSelfTotalDamage()
        {
            var self = GetSelfResult();
            return self != null ? self.StatisticsTotalDmgAtkValue : -1;
        }

        /// <summary>
        /// Prefers the finish packet's damage. A missing or negative value falls back to the local
        /// player's total.
        /// </summary>
        private static long GetWeekBossDamage()
        {
            var damage = GameData.Inst.TableFinishCDB?.Damage ?? -1L;
            return damage < 0 ? GetSelfTotalDamage() : damage;
        }

        /// <summary>
        /// Treats the first player entry that is not the local user as the boss. Negative HP
        /// becomes 0 and fractions are truncated. Returns -1 when there is no result or no other
        /// entry.
        /// </summary>
        private static long GetBossHpLeft()
        {
            var tableResult = GameData.Inst.TableResultInfo;
            if (tableResult?.Players == null) return -1;

            foreach (var player in tableResult.Players)
            {
                if (player.Account == GameData.Inst.UserPlayerData.Account) continue;
                return player.HP < 0f ? 0L : (long)player.HP;
            }

            return -1;
        }

        /// <summary>
        /// Uses the grade from the local player's daily boss result when present. Otherwise it
        /// derives a grade from the boss HP.
        /// </summary>
        private static int GetSelfRank()
        {
            var self = GetSelfResult();
            if (self?.ClubDailyBoss != null)
                return SocietiesBossDefine.RankOf(self.ClubDailyBoss.Grade);

            return SocietiesBossDefine.GradeOf(GetBossHpLeft(), GetBossHpMax(), true);
        }

        /// <summary>
        /// Follows boss ID to monster ID to monster HP. Returns 0 when any step is missing or
        /// non-positive.
        /// </summary>
        private static long GetBossHpMax()
        {
            var bossId = (int)GameData.Inst.ClubDayBossID;
            if (bossId <= 0) return 0;

            var monsterId = ClubDayBossTable.Inst?.FindByID(bossId)?.MONSTER_ID ?? 0;
            if (monsterId <= 0) return 0;

            return MonsterTable.Inst?.FindDataByID(monsterId)?.MONSTER_HP ?? 0;
        }

        /// <summary>
        /// Null values are written as empty text.
        /// </summary>
        private static void SetText(Text target, string value)
        {
            if (target == null) return;
            LegacyTextWrap.SetText(target, value ?? string.Empty, 0);
        }

        private static void SetActive(Component target, bool active)
        {
            if (target != null) target.gameObject.SetActive(active);
        }

        /// <summary>
        /// Changes Y only, keeping the current anchored X.
        /// </summary>
        private static void SetAnchoredY(Component target, float y)
        {
            if (target == null) return;
            var rect = target.transform as RectTransform;
            if (rect == null) return;
            rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, y);
        }
    }
}
