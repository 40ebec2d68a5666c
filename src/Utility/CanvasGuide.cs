using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Lobby;
using QUAMEDOR;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;
using Debug = UnityEngine.Debug;

namespace Utility
{
    /// <summary>
    /// Listens to fourteen event types; `RegisterEvent` and `UnregisterEvent` subscribe and
    /// unsubscribe the same fourteen, so a new listener interface needs an entry in both.
    /// </summary>
    public class CanvasGuide : BaseUIController,
        IEventListener<GetCharacterEvent>,
        IEventListener<GachaEvent>, IEventListener<GameEvent>, IEventListener<FightMatchCharacterEvent>,
        IEventListener<LobbyEvent>, IEventListener<CavLoadingEvent>,
        IEventListener<BaseService.BaseServiceEvent>, IEventListener<ItemEvent>,
        IEventListener<MainStoryEvent>, IEventListener<LobbyCharacterEvent>,
        IEventListener<AwardEvent>, IEventListener<TiroEvent>,
        IEventListener<AccountUpLvEvent>, IEventListener<WalletEvent>
    {
        // 8339 顯示前若有升角：先等角色升級演出，再寫 Guide8339 / IsGuideRunning
        private bool _waitingBattleGetCharacter;
        /// <summary>
        /// True while an async path is waiting to show step 8339. `TryRestoreGuide`,
        /// `ConsumePendingRestore` and `TryShowMapBannerOnMainStory` all back off while it is set,
        /// so an older saved step cannot be drawn over the 8339 sequence.
        /// </summary>
        private bool _waiting8339Show;

        /// <summary>
        /// Both conditions must hold: the cached game type is RoomPVE and the persisted point is
        /// exactly `Guide8338Key`. The ids kept pending are later drained by
        /// `FlushPendingBattleGetCharacter` or `PlayPendingBattleGetCharacterAndWait`.
        /// </summary>
        public static bool ShouldDeferBattleGetCharacter()
        {
            // 教學 8338 待啟動：延後到引導 8339 播放結束後再 flush。
            return Singleton<CacheData>.Inst.GetCardGameType() == CardGameTypeEnum.RoomPVE
                && Singleton<UserEditorHandler>.Inst.GuideStatePoint == Guide8338Key;
        }

        public void OnEventTrigger(GetCharacterEvent events)
        {
            // Only the Finish event matters; it releases the `WaitUntil` in
            // `PlayPendingBattleGetCharacterAndWait`.
            if (events.Type != GetCharacterEventType.Finish) return;
            _waitingBattleGetCharacter = false;
        }

        /// <summary>有待看且未播過 → 進流程排入演出</summary>
        private bool TryPlayPendingBattleGetCharacter()
        {
            // The pending list is owned by `CacheData`; a null or empty list means there is
            // nothing to show, and the method reports false without touching the waiting flag.
            var ids = Singleton<CacheData>.Inst.PendingBattleGetCharacterIds;
            if (ids == null || ids.Count == 0) return false;

            // Copied before the shared list is cleared, so the show keeps its ids and a second
            // call in the same frame finds the list empty and cannot replay them.
            List<int> pending = new List<int>(ids);
            ids.Clear();
            // Set before opening the show, so a waiter that starts right after this call already
            // sees the show as running.
            _waitingBattleGetCharacter = true;
            Singleton<UICreationService>.Inst.OpenGetCharacterIfWanted(pending, null, played =>
            {
                // When the show reports it did not play, the flag is dropped here, so a waiter is
                // not left hanging on a Finish event for a show that never started.
                if (!played) _waitingBattleGetCharacter = false;
            });
            // True means a show was requested, not that it played; the callback above decides
            // whether the wait lasts.
            return true;
        }

        /// <summary>回大廳時常規處理</summary>
        private void FlushPendingBattleGetCharacter()
        {
            if (!TryPlayPendingBattleGetCharacter()) return;
            // Clearing at once means that if a later `PlayPendingBattleGetCharacterAndWait` finds
            // nothing new pending, it cannot block on this show.
            _waitingBattleGetCharacter = false; // 角色獲得演出不等 8339
        }

        /// <summary>8339 前才停等演出結束</summary>
        private async UniTask<bool> PlayPendingBattleGetCharacterAndWait(
            int guard, CancellationToken token)
        {
            // Gives up early if a reset bumped the guard since the caller captured it, or if there
            // is nothing to play. In either case the lobby switch below is skipped.
            if (guard != _asyncGuardVersion
                || Singleton<CacheData>.Inst.PendingBattleGetCharacterIds.Count == 0)
                return false;

            // 戰鬥殘留：強制回大廳再等
            Singleton<CacheData>.Inst.SetCardGameType(CardGameTypeEnum.None);
            // The lobby switch is made before the show is queued, so the get-character show plays
            // over the lobby rather than over leftover battle state.
            LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Lobby);
            Singleton<CacheData>.Inst.SetNowPosition(NowPosition.Lobby);

            // Can still be false if the list was emptied between the count check and this call.
            if (!TryPlayPendingBattleGetCharacter()) return false;
            // The wait ends when the Finish event or the not-played callback clears the flag, or
            // when a reset changes the guard. The destroy token cancels the wait if the canvas
            // object is destroyed.
            await UniTask.WaitUntil(
                () => !_waitingBattleGetCharacter || guard != _asyncGuardVersion,
                PlayerLoopTiming.Update,
                token);
            // Cleared again because a guard change can end the wait while the flag is still true.
            // True is returned even then, so callers recheck the guard themselves.
            _waitingBattleGetCharacter = false;
            return true;
        }

        /// <summary>
        /// Used when restoring from a saved 8338 after the server shows scene 5 cleared. The
        /// scene's reward characters are replayed before 8339 is shown.
        /// </summary>
        private async UniTaskVoid RestoreGuide8339WithBattleGetCharacter()
        {
            // The guard is captured first, so a reset during the wait stops the final
            // `ShowGuide8339` call.
            int guard = _asyncGuardVersion;
            var pending = Singleton<CacheData>.Inst.PendingBattleGetCharacterIds;
            // An empty pending list is refilled from the scene-5 reward table, so the
            // get-character show can play again after a restart. If that table lists no
            // characters, the wait returns false at once.
            if (pending.Count == 0)
                pending.AddRange(GetGuide15RewardCharacterIds());

            _waiting8339Show = true;
            // The try/finally clears `_waiting8339Show` even if the wait is cancelled on destroy,
            // so restores are not blocked for good.
            try
            {
                await PlayPendingBattleGetCharacterAndWait(guard, this.GetCancellationTokenOnDestroy());
            }
            finally
            {
                _waiting8339Show = false;
            }

            if (guard != _asyncGuardVersion) return;
            // `goToLobby` is false because this path did not come from a battle return. Any lobby
            // switch needed has already been made inside the wait helper when a show played.
            ShowGuide8339(goToLobby: false);
        }

        /// <summary>
        /// Collects the character ids granted by the guide chapter's scene-5 rewards. Each reward
        /// entry's first element is an item name, and only items whose `PRIZE_TYPE` is
        /// "CharacterID" count. For example, rewards [["A"],["B"],["A"]], where A is a character
        /// item with `TARGET_ID` "12" and B is a currency, give [12].
        /// </summary>
        private static List<int> GetGuide15RewardCharacterIds()
        {
            var ids = new List<int>();
            var sceneData = Singleton<ChapterMainsTable>.Inst
                .FindSceneByKeyAndID(GuideChapterKey, Guide15SceneId);
            // Returns an empty list, never null, when the scene row or its reward list is missing.
            if (sceneData?.Reward == null) return ids;

            foreach (var reward in sceneData.Reward)
            {
                // Null, empty or nameless reward entries are skipped instead of failing the
                // lookup.
                if (reward == null || reward.Count == 0
                    || string.IsNullOrEmpty(reward[0])) continue;
                var item = Singleton<ItemTable>.Inst.FindDataByName(reward[0]);
                if (item == null || item.PRIZE_TYPE != "CharacterID") continue;
                // Ids that fail to parse or are not positive are dropped. `Contains` keeps each id
                // once, in the order it first appears.
                if (int.TryParse(item.TARGET_ID, out int id) && id > 0 && !ids.Contains(id))
                    ids.Add(id);
            }
            return ids;
        }

        // ===== 教學進度 =====
        private int _asyncGuardVersion;
        /// <summary>
        /// Chapter of the battle recorded at TableInit. An empty value marks a battle outside the
        /// chapter map, which `IsSecondWinResultIntro` depends on.
        /// </summary>
        private string _battleChapterKey;
        /// <summary>
        /// Set from the TableResult of the battle that just ended, and read when the fight window
        /// closes.
        /// </summary>
        private bool _lastBattleWon;
        /// <summary>
        /// True only for a win in guide scenes 1 to 5 that was not cleared before this battle.
        /// `WillShowVictoryWalkBanner` depends on it.
        /// </summary>
        private bool _lastBattleGuideFirstClear;
        // 勝局才立的路過標記。
        private bool _awaitingVictoryWalk;
        /// <summary>
        /// While set, `HideCanvas` returns before clearing `IsGuideRunning`, so a guide hidden for
        /// a battle keeps running. `ShowCanvas` and `ResetGuideModeFlags` clear it.
        /// </summary>
        private bool _hidingForBattle;
        /// <summary>
        /// True from battle setup until the fight quit transition ends. Restores, fresh starts,
        /// grind tips and map banners all hold back while it is set.
        /// </summary>
        private bool _inBattleWindow;
        /// <summary>
        /// One-shot request read by `HideCanvas`: the hide keeps the saved progress instead of
        /// marking the session point done. It is cleared as soon as it is used.
        /// </summary>
        private bool _hideKeepProgress;
        /// <summary>
        /// Marks the state where the canvas shows only a map banner, with no dialogue and no input
        /// blocker. `HideCanvas` hides the banners when it sees it.
        /// </summary>
        private bool _mapBannerOnly;
        /// <summary>
        /// Highest guide scene won in this session. It is paired with `_sessionGuideClearedAccount`
        /// so that a different account starts again from zero.
        /// </summary>
        private int _sessionGuideClearedScene;
        private string _sessionGuideClearedAccount;
        /// <summary>
        /// Returned and cleared by `ConsumeRewardConfirm`.
        /// </summary>
        private bool _rewardConfirmPending;
        /// <summary>
        /// Scene index of the current battle; -1 when TableInit carried no data.
        /// </summary>
        private int _battleSceneId = -1;
        /// <summary>
        /// Scene whose map banner is currently shown, or -1. `EnterMapBannerOnly` compares against
        /// it so it does not rebuild the same banner.
        /// </summary>
        private int _mapBannerSceneId = -1;

        private bool _tip9BattlePending;
        /// <summary>
        /// Set after a successful Tiro claim-all; the award close or a ClaimFailed event then moves
        /// on to the step after 8360.
        /// </summary>
        private bool _waitingTiroClaimClose;
        /// <summary>
        /// True while a reward window is up. Steps that would appear over it are parked in the
        /// pending flags below.
        /// </summary>
        private bool _awardShowing;
        /// <summary>
        /// Grind-gate step parked until the award window closes.
        /// </summary>
        private bool _pendingGrindGateShow;
        /// <summary>
        /// First-win step 8345 parked until the award window closes.
        /// </summary>
        private bool _pendingFirstWinEndShow;
        /// <summary>
        /// True while the result screen is covered by the second-win intro. The next touch on 8363
        /// then only hides the canvas.
        /// </summary>
        private bool _secondWinIntroMode;
        /// <summary>
        /// Set after a battle pass claim-all is requested; cleared by the confirm click, the
        /// no-reward callback or the failure callback.
        /// </summary>
        private bool _waitingPassClaimClose;
        /// <summary>
        /// Set when the guided gacha spin is sent. The result-close event or `OnGachaspinFailed`
        /// consumes it.
        /// </summary>
        private bool _waitingGachaResult;
        /// <summary>
        /// Set when the spin failed for lack of balance. The guide resumes at the gacha entry once
        /// the player is back in the plain lobby.
        /// </summary>
        private bool _pausedForGachaBalance;
        /// <summary>
        /// Waiting for a GoTo Gacha event before moving to the step after 8342.
        /// </summary>
        private bool _waitingGachaPageOpen;
        /// <summary>
        /// Waiting for a GoTo Shop event before pointing tip 13 at the library tab.
        /// </summary>
        private bool _waitingShopPageOpen;
        /// <summary>
        /// While true, tip 13 points at the mall's library tab instead of the mall entry. The
        /// mall-entry tracking loop and the delayed realign both respect it.
        /// </summary>
        private bool _mallLibraryTabMode;
        /// <summary>
        /// Set when the guided skill level-up request is sent, and cleared by the first
        /// SkillLevelUp event.
        /// </summary>
        private bool _waitingSkillUpgrade;
        /// <summary>
        /// In the frost segment, set when the skill upgrade also raised the character level. The
        /// guide then waits for the level-up show before step 8288.
        /// </summary>
        private bool _waitingCharLevelUpFinish;
        /// <summary>
        /// Bumped on every start or stop of the level-up wait, so older timeout routines see a
        /// stale version and exit.
        /// </summary>
        private int _charLevelUpWaitVersion;
        /// <summary>
        /// The three step modes decide what `OnClickTouch` does for keys that have no case of their
        /// own. At most one is set at a time.
        /// </summary>
        private bool _step8285Mode;
        private bool _step8289Mode;
        private bool _step8288Mode;

        private GameObject _btnTouch;
        private GameObject _btnSkip;
        private GameObject _imgBg;
        private GameObject _block;
        private GameObject _tipObj;
        private RectTransform _tipFrame;
        private Text _txtContent;
        private Text _txtTitle;
        /// <summary>
        /// Current mirrored state of the speaker portrait. `ApplyPortraitSide` does nothing when
        /// the requested side is the same.
        /// </summary>
        private bool _portraitRight;
        /// <summary>
        /// Current step key. Its string form is the localization key for the dialogue text, and it
        /// is the value that gets persisted.
        /// </summary>
        private int _contentKey;
        /// <summary>
        /// While true, every guarded click is ignored. It covers the dialogue bounce and the
        /// collapsed frame between steps.
        /// </summary>
        private bool _tipFrameBouncing;
        /// <summary>
        /// While true, `PlayTipFrameEnterBounce` does nothing, because a delayed routine owns the
        /// next bounce.
        /// </summary>
        private bool _tipBounceDeferredToTip;
        /// <summary>
        /// Incremented on every deferral and every `ShowCanvas`. A deferred routine acts only if
        /// its captured owner still matches.
        /// </summary>
        private int _tipDeferOwner;
        /// <summary>
        /// Nodes that flip to the right side for steps marked `PortraitRight`.
        /// </summary>
        private readonly List<PortraitSideNode> _portraitSideNodes = new List<PortraitSideNode>();

        private GameObject _tipBtnList;
        private GameObject _tip1;
        private GameObject _tip2;
        private GameObject _tipFrame1;
        private GameObject _tipFrame2;
        private GameObject _tipFrame3;
        private GameObject _tipFrame4;
        private GameObject _tip5;
        private GameObject _tip6;
        private GameObject _tip7;
        private GameObject _tip8;
        private GameObject _tipFrame5;
        private GameObject _tipFrame6;
        private GameObject _tipFrame7;
        private GameObject _tipFrame8;
        private GameObject _tip9;
        private GameObject _tipFrame9;
        private RectTransform _tip9Btn;
        private RectTransform _tipFrame9Ani;
        private GameObject _tip10;
        private GameObject _tipFrame10;
        private RectTransform _tip10Btn;
        private RectTransform _tipFrame10Ani;
        private RectTransform _tip11Btn;
        private RectTransform _tipFrame11Ani;
        private RectTransform _tip12Btn;
        private RectTransform _tipFrame12Ani;
        private RectTransform _tip14Btn;
        private RectTransform _tipFrame14Ani;
        private RectTransform _tip16Btn;
        private RectTransform _tipFrame16Ani;
        private RectTransform _tip17Btn;
        private RectTransform _tipFrame17Ani;
        /// <summary>
        /// Base sizes and scales recorded at init. Resizing always starts from these values, not
        /// from whatever size was set last.
        /// </summary>
        private Transform _tipFrame17Spine;
        private Vector3 _tipFrame17SpineBaseScale;
        private Vector2 _tip17BtnBaseSize;
        private RectTransform _tip23Btn;
        private RectTransform _tipFrame23Ani;
        private GameObject _tip11;
        private GameObject _tipFrame11;
        private GameObject _tip12;
        private GameObject _tipFrame12;
        private GameObject _tip13;
        private GameObject _tipFrame13;
        private RectTransform _tip13Btn;
        private RectTransform _tipFrame13Ani;
        private Transform _tipFrame13Spine;
        private Vector3 _tipFrame13SpineBaseScale;
        /// <summary>
        /// Tip 13's own spine setup is recorded so it can be put back after it borrows Tip 8's
        /// rectangular frame for the library tab.
        /// </summary>
        private SkeletonGraphic _tipFrame13Graphic;
        private string _tipFrame13BaseAnimation;
        private Quaternion _tipFrame13SpineBaseRotation;
        private Vector3 _tipFrame13SpineBasePosition;
        private Vector2 _tip13BtnBaseSize;
        private GameObject _tip14;
        private GameObject _tipFrame14;
        private GameObject _tip15;
        private GameObject _tipFrame15;
        private RectTransform _tip7Btn;
        private RectTransform _tipFrame7Ani;
        private RectTransform _tip15Btn;
        private RectTransform _tipFrame15Ani;
        private RectTransform _tip20Btn;
        private RectTransform _tipFrame20Ani;
        private RectTransform _tip1Btn;
        private RectTransform _tipFrame1Ani;
        private RectTransform _tip2Btn;
        private RectTransform _tipFrame2Ani;
        private RectTransform _tipFrame3Ani;
        private RectTransform _tipFrame4Ani;
        private RectTransform _tipFrame18Ani;
        private RectTransform _tipFrame19Ani;
        private RectTransform _tip5Btn;
        private RectTransform _tipFrame5Ani;
        private RectTransform _tip6Btn;
        private RectTransform _tipFrame6Ani;
        private RectTransform _tip8Btn;
        private RectTransform _tipFrame8Ani;
        private Transform _tipFrame8Spine;
        private Vector2 _tip8BtnBaseSize;
        private Vector3 _tipFrame8SpineBaseScale;
        private GameObject _tip16;
        private GameObject _tipFrame16;
        private GameObject _tip17;
        private GameObject _tipFrame17;
        private GameObject _tip18;
        private GameObject _tipFrame18;
        private GameObject _tip19;
        private GameObject _tipFrame19;
        private GameObject _tip20;
        private GameObject _tipFrame20;
        private GameObject _tip21;
        private GameObject _tipFrame21;
        private GameObject _tipFrame22;
        private GameObject _tip23;
        private GameObject _tipFrame23;

        private const int Guide8362Key = 8362;
        private const int Guide8363Key = 8363;
        private const int Guide8380Key = 8380;
        private const int Guide8364Key = 8364;
        private const int Guide8371Key = 8371;
        private const int Guide8372Key = 8372;
        private const int Guide8365Key = 8365;
        private const int Guide8293Key = 8293;
        private const int Guide8366Key = 8366;
        private const int Guide8367Key = 8367;
        private const int Guide8368Key = 8368;
        /// <summary>
        /// Max-score thresholds for the gated rows of `EndingSteps`. A gated row shows the grind
        /// tip until the score reaches its gate.
        /// </summary>
        private const int GuideScoreGateTiro = 20;
        private const int GuideScoreGateGacha = 40;
        private const int GuideScoreGatePass = 50;
        private const int ResultTypeVictory = 1;
        /// <summary>
        /// Y position used to park the dialogue low on screen while a tip is the focus.
        /// </summary>
        private const float TipFrameClosedPosY = -750f;
        /// <summary>
        /// Default wait before the dialogue bounces in. Together with the 0.35 s duration, clicks
        /// stay blocked for about 0.85 s.
        /// </summary>
        private const float TipFrameBounceDelay = 0.5f;
        private const float TipFrameSyncBounceDelay = 0f;
        private const float MallUnlockBounceDelaySec = 0.2f;
        private const float TipFrameBounceDuration = 0.35f;
        private const float TipFrameShrinkDuration = 0.3f;
        private const int EntryButtonFlyInMs = 500;
        private const float EntryShownWaitTimeoutSec = 5f;
        /// <summary>
        /// How long an entry-driven tip waits for its lobby entry before the system-condition
        /// request is sent once more.
        /// </summary>
        private const float EntryConditionResendSec = 1.5f;
        private const float TipFrameEndingPosY = -300f;
        /// <summary>
        /// Per-button cooldown on every guide button, on top of the bounce guard.
        /// </summary>
        private const float GuideClickCooldown = 0.5f;
        private const float TipFrame8289PosY = -300f;
        private const float TipFrame8286PosY = 300f;
        private const float TipFrame8283PosY = -1030f;
        private const float TipFrame8338PosY = -150f;
        private const float TipFrame8339PosY = -320f;
        /// <summary>
        /// Pause before step 8337 appears after leaving the map for the lobby.
        /// </summary>
        private const int Guide8337DelayMs = 700;
        /// <summary>
        /// Pause after a skill upgrade before the done text (8285 or 8288) is shown.
        /// </summary>
        private const int SkillUpgradeDoneDelayMs = 1200;
        /// <summary>
        /// The start timeout bounds the wait for the character level-up show to begin; the finish
        /// timeout replaces it once the show has started.
        /// </summary>
        private const int CharLevelUpStartTimeoutMs = 6000;
        private const int CharLevelUpFinishTimeoutMs = 8000;
        /// <summary>
        /// Pause after returning from the scene-5 battle before the get-character show and step
        /// 8339.
        /// </summary>
        private const int MainStoryReturnDelayMs = 1000;
        /// <summary>
        /// First key of the opening sequence. `AdvanceContent` steps up from it one key at a time,
        /// for example 8270 then 8271.
        /// </summary>
        private const int ContentKeyStart = 8270;
        /// <summary>
        /// Persisted once the guide is finished or skipped. Every restore and start path treats it
        /// as "do nothing".
        /// </summary>
        public const int GuideDoneKey = 8399;
        private const int TutorialDoneStatus = 0;
        /// <summary>
        /// Sorting order used for any key whose `EndingSteps` row gives no positive order.
        /// </summary>
        private const int GuideDefaultSortingOrder = 1001;
        /// <summary>
        /// Saved keys at or below this one belong to the opening, and `RestoreFromStatePoint`
        /// restarts the opening for them.
        /// </summary>
        private const int GuideKeyMainStory = 8272;
        /// <summary>
        /// The two error codes `OnGachaspinFailed` treats as not enough balance.
        /// </summary>
        private const int ErrorGachaBalanceNotEnough = 922;
        private const int ErrorGachaSeatBalanceNotEnough = 410207;
        private const string LocalizationKeyBalanceNotEnough = "163";

        /// <summary>
        /// In the AlphaTestClient environment the skip button is hidden and `OnClickSkip` returns
        /// at once.
        /// </summary>
        public static bool IsSkipDisabled => Singleton<StaticData>.Inst.Environment == Environment.AlphaTestClient;

        // GuideStatePoint 在 RemarkGet 之前一律為 0，必須先確認 RemarkGet 已完成載入才算數。
        public static bool IsGuideIncomplete =>
            Singleton<UserEditorHandler>.Inst.IsRemarkLoaded
            && Singleton<UserEditorHandler>.Inst.GuideStatePoint < GuideDoneKey;

        /// <summary>
        /// Handles the full-screen touch. It checks the current key first and the step-mode flags
        /// after that, and the first match wins. `Guide8362Key` is checked before the `EndingSteps`
        /// lookup on purpose: it is also a table row, and checking the table first would just
        /// advance to 8364 and skip the frost segment.
        /// </summary>
        private void OnClickTouch()
        {
            // Step 8336 hides the touch and blocker, collapses the dialogue, moves to the lobby,
            // and hands over to the delayed step 8337.
            if (_contentKey == Guide8336Key)
            {
                if (_btnTouch != null) _btnTouch.SetActive(false);
                if (_block != null) _block.SetActive(false);
                HideTipFrameForTransition();
                Singleton<CacheData>.Inst.SetCardGameType(CardGameTypeEnum.None);
                LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Lobby);
                Singleton<CacheData>.Inst.SetNowPosition(NowPosition.Lobby);
                ShowGuide8337Async().Forget();
                return;
            }
            // Touching 8339 leads to step 8277, where only the battle tip can be clicked.
            if (_contentKey == Guide8339Key)
            {
                ShowGuide8277();
                return;
            }
            if (_contentKey == Guide8362Key)
            {
                if (_btnTouch != null) _btnTouch.SetActive(false);
                // The frost flag is persisted here, so the character section at 8281 repeats with
                // the frost skill tip and keys 8286 to 8288.
                Singleton<UserEditorHandler>.Inst.SetGuideFrostSegment(1);
                ShowGuide8281();
                return;
            }
            // Any key in the ending table, other than the 8362 row handled above, moves on to the
            // next row.
            if (TryGetEndingStepIndex(_contentKey, out int index))
            {
                if (_btnTouch != null) _btnTouch.SetActive(false);
                AdvanceEndingStep(index);
                return;
            }
            if (_contentKey == Guide8380Key)
            {
                ShowGuide8363();
                return;
            }
            // 8363 is the second screen of the win intro. It either closes the intro overlay or
            // enters the ending table at 8345.
            if (_contentKey == Guide8363Key)
            {
                if (_tipFrame22 != null) _tipFrame22.SetActive(false);
                if (_btnTouch != null) _btnTouch.SetActive(false);
                // In second-win intro mode the player is still on the result screen, so the canvas
                // is only hidden and the saved progress is kept.
                if (_secondWinIntroMode)
                {
                    _secondWinIntroMode = false;
                    _hideKeepProgress = true;
                    HideCanvas();
                    return;
                }
                ShowEndingStepByKey(Guide8345Key);
                return;
            }
            // After losing the first guided battle, touching 8331 shows the battle tip again.
            if (_contentKey == Guide8331Key)
            {
                if (_btnTouch != null) _btnTouch.SetActive(false);
                ShowGuide8277();
                return;
            }
            if (_contentKey == Guide8337Key)
            {
                if (_btnTouch != null) _btnTouch.SetActive(false);
                ShowGuide8281();
                return;
            }
            // At the result hint, the canvas tries to shrink to a map banner for the next
            // uncleared scene. If none is available it hides and keeps progress.
            if (_contentKey == GuideResultHintKey)
            {
                if (_btnTouch != null) _btnTouch.SetActive(false);
                if (EnterMapBannerOnly(GuideResultHintKey)) return;
                _hideKeepProgress = true;
                HideCanvas();
                return;
            }
            if (_contentKey == Guide8338Key)
            {
                if (_btnTouch != null) _btnTouch.SetActive(false);
                if (EnterMapBannerOnly(Guide8338Key)) return;
                _hideKeepProgress = true;
                HideCanvas();
                return;
            }
            // 8285 ends the first skill segment. The skill info closes and the main story map
            // opens in free-play mode.
            if (_step8285Mode)
            {
                _step8285Mode = false;
                if (_btnTouch != null) _btnTouch.SetActive(false);
                HideTipFrameForTransition();
                BackEvent.Trigger(BackEventType.CloseCharacterSkillInfo);
                GoToMainStoryFreePlay();
                return;
            }
            // From 8288 the text moves on to 8289 at the same frame height. The touch is shown
            // again, and the experience-bar tip is drawn by `SetGuideCharDetailTip`.
            if (_step8288Mode)
            {
                _step8288Mode = false;
                if (_btnTouch != null) _btnTouch.SetActive(false);
                BackEvent.Trigger(BackEventType.CloseCharacterSkillInfo);
                SetTipFramePosY(TipFrame8289PosY);
                SetContent(Guide8289Key);
                SetGuideCharDetailTip(Guide8289Key);
                _step8289Mode = true;
                if (_btnTouch != null) _btnTouch.SetActive(true);
                return;
            }
            // Leaving 8289 closes the skill and character screens, returns to the lobby, and
            // enters the ending table at 8364.
            if (_step8289Mode)
            {
                _step8289Mode = false;
                if (_btnTouch != null) _btnTouch.SetActive(false);
                GuideNodeUtility.SetTip(_tip20, _tipFrame20, false);
                if (_tipBtnList != null) _tipBtnList.SetActive(false);
                StudentSkillEvent.Trigger(StudentSkillEventType.Close, 0);
                LobbyCharacterEvent.Trigger(LobbyCharacterEventType.CloseCharacterInfo, 0, 0);
                LobbyEvent.Trigger(LobbyEventType.ShowLobbyBottom);
                LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Lobby);
                Singleton<CacheData>.Inst.SetNowPosition(NowPosition.Lobby);
                ShowEndingStepByKey(Guide8364Key);
                PlayTipFrameEnterBounce();
                return;
            }
            // Fallback for the opening sequence: shows the main-story entry tip, aligns the lobby
            // entry tips and advances the key by one.
            if (_tipBtnList != null) _tipBtnList.SetActive(true);
            GuideNodeUtility.SetTip(_tip1, _tipFrame1, true);
            AlignLobbyEntryTips();
            if (_btnTouch != null) _btnTouch.SetActive(false);
            SetTipFramePosY(0f);
            AdvanceContent();
            Singleton<ClientSend>.Inst.SystemCondition();
        }
        /// <summary>
        /// Ends the first skill segment by opening the main story map on the guide chapter. The
        /// dialogue is set to 8338 and persisted, so a restart resumes there.
        /// </summary>
        private void GoToMainStoryFreePlay()
        {
            GuideNodeUtility.SetTip(_tip20, _tipFrame20, false);
            if (_tipBtnList != null) _tipBtnList.SetActive(false);
            if (_block != null) _block.SetActive(false);
            if (_imgBg != null) _imgBg.SetActive(false);
            StudentSkillEvent.Trigger(StudentSkillEventType.Close, 0);
            LobbyCharacterEvent.Trigger(LobbyCharacterEventType.CloseCharacterInfo, 0, 0);
            LobbyEvent.Trigger(LobbyEventType.ShowLobbyBottom);
            LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Lobby);
            SetTipFramePosY(TipFrame8338PosY);
            SetContent(Guide8338Key);
            if (_btnTouch != null) _btnTouch.SetActive(true);
            Singleton<CacheData>.Inst.LastMainStoryChapterKey = GuideChapterKey;
            // `GuardedOpenCallback` drops the callback if a reset happened while the map was
            // loading.
            Singleton<UICreationService>.Inst.OpenMainStory(GuardedOpenCallback(() =>
            {
                MainStoryEvent.Trigger(MainStoryEventType.ShowMainStory);
                LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.MainStory);
                var lobby = GetLobby();
                if (lobby != null) lobby.SetBottomButtonStatus(LobbyTarget.MainStory);
                // The scene-4 walk banner is shown once per account, tracked by the persisted
                // `GuideBattle13Shown` flag.
                if (Singleton<UserEditorHandler>.Inst.GuideBattle13Shown == 0)
                {
                    Singleton<UserEditorHandler>.Inst.SetGuideBattle13Shown(1);
                    ShowGuideWalkBanner(_tipFrame18, _tipFrame18Ani, Guide14SceneId, Guide8338Key);
                }
                PlayTipFrameEnterBounce();
            }));
        }
        private void OnClickTip10Button()
        {
            // Each tip button first checks that its tip is still active, so a late click on a tip
            // that was just hidden does nothing.
            if (!IsTipClickable(_tip10)) return;
            HideTipFrameForTransition();
            GuideNodeUtility.SetTip(_tip10, _tipFrame10, false);
            // Advances to the row after 8357, which is 8358; that row opens the account level
            // screen.
            AdvanceEndingStepByKey(Guide8357Key);
        }
        private void OnClickTip11Button()
        {
            if (!IsTipClickable(_tip11)) return;
            HideTipFrameForTransition();
            GuideNodeUtility.SetTip(_tip11, _tipFrame11, false);
            // Advances to the row after 8359, which is 8360; that row opens the Tiro frame with
            // the claim-all tip.
            AdvanceEndingStepByKey(Guide8359Key);
        }
        private void OnClickTip16Button()
        {
            if (!IsTipClickable(_tip16)) return;
            HideTipFrameForTransition();
            GuideNodeUtility.SetTip(_tip16, _tipFrame16, false);
            // Advances to the row after 8372, which is 8365; that row opens the battle pass
            // screens.
            AdvanceEndingStepByKey(Guide8372Key);
        }
        private void OnClickTip17Button()
        {
            // If the claim cannot be started (no battle pass service, or `GuideClaimAll` returns
            // false), the pass is closed and the guide moves straight to 8368.
            if (!IsTipClickable(_tip17)) return;
            GuideNodeUtility.SetTip(_tip17, _tipFrame17, false);
            if (_tipBtnList != null) _tipBtnList.SetActive(false);
            var battlePass = MonoSingleton<Lobby.LobbyServiceLocator>.Inst.GetService<Lobby.CanvasBattlePass>();
            if (battlePass == null || !battlePass.GuideClaimAll())
            {
                BackEvent.Trigger(BackEventType.CloseGamePass);
                AdvanceEndingStepByKey(Guide8293Key);
                PlayTipFrameEnterBounce();
                return;
            }
            // On a started claim, 8368 is persisted before the canvas hides. A restore during the
            // claim then lands on the final step.
            _waitingPassClaimClose = true;
            SetContent(Guide8368Key);
            _hideKeepProgress = true;
            HideCanvas();
        }
        private void OnClickTip12Button()
        {
            if (!IsTipClickable(_tip12)) return;
            GuideNodeUtility.SetTip(_tip12, _tipFrame12, false);
            if (_tipBtnList != null) _tipBtnList.SetActive(false);
            var tiroFrame = MonoSingleton<Lobby.LobbyServiceLocator>.Inst.GetService<CanvasTiroFrame>();
            // If no claim is possible, the guide skips straight to 8361. Otherwise it hides and
            // waits for the award close or a ClaimFailed event.
            if (tiroFrame == null || !tiroFrame.TryClaimAll())
            {
                AdvanceEndingStepByKey(Guide8360Key);
                return;
            }
            _waitingTiroClaimClose = true;
            _hideKeepProgress = true;
            HideCanvas();
        }
        private void OnClickTip14Button()
        {
            if (!IsTipClickable(_tip14)) return;
            GuideNodeUtility.SetTip(_tip14, _tipFrame14, false);
            if (_tipBtnList != null) _tipBtnList.SetActive(false);
            // Marks the spin as a guide spin and persists 8298 before sending the request, so an
            // interrupted spin restores after the spin step.
            _waitingGachaResult = true;
            Singleton<CacheData>.Inst.IsGuideGachaSpin = true;
            SetContent(Guide8298Key);
            _hideKeepProgress = true;
            HideCanvas();
            Singleton<ClientSend>.Inst.GuideGachaspin();
        }
        private void OnClickTip13Button()
        {
            // Tip 13 works in two modes. In library-tab mode it switches the mall to the library
            // tab. Otherwise it opens the mall, or the gacha directly when the store tab is locked
            // or there is no lobby.
            if (!IsTipClickable(_tip13)) return;
            GuideNodeUtility.SetTip(_tip13, _tipFrame13, false);
            if (_mallLibraryTabMode)
            {
                _mallLibraryTabMode = false;
                _waitingGachaPageOpen = true;
                MallRoom.SwitchTo(MallTab.Library);
                return;
            }
            HideTipFrameForTransition();
            WaitingEvent.Trigger(WaitingEventType.StartWaiting);
            var lobby = GetLobby();
            if (lobby != null && MallRoom.IsUnlocked(MallTab.Store))
            {
                // Already inside the mall, the tip moves straight onto the library tab instead of
                // waiting for a navigation event.
                if (MallRoom.IsMallTarget(Singleton<CacheData>.Inst.NowLobbyTarget))
                {
                    WaitingEvent.Trigger(WaitingEventType.EndWaiting);
                    ShowMallLibraryTabTip();
                    return;
                }
                _waitingShopPageOpen = true;
                lobby.GuideOpenMall();
                return;
            }
            _waitingGachaPageOpen = true;
            Singleton<UICreationService>.Inst.OpenGacha(null);
        }
        /// <summary>
        /// Points tip 13 at the mall's library tab. Setting the mode flag makes the mall-entry
        /// tracking loop stop on its next frame.
        /// </summary>
        private void ShowMallLibraryTabTip()
        {
            var store = MonoSingleton<Lobby.LobbyServiceLocator>.Inst.GetService<Lobby.CanvasStore>();
            _mallLibraryTabMode = true;
            SetTipObjVisible(false);
            ResetTipFrameScale();
            // A missing store service passes null, and then `AlignTip13ToLibraryTab` leaves the
            // tip where it is.
            AlignTip13ToLibraryTab(store != null ? store.GetMallTabLibraryRect() : null);
            if (_tipBtnList != null) _tipBtnList.SetActive(true);
            GuideNodeUtility.SetTip(_tip13, _tipFrame13, true);
            RestoreFrameSpineLoop(_tipFrame13);
        }
        private void SetGuideCharDetailTip(int key)
        {
            // Only 8289 has extra tips: the experience-bar tip is shown and the other character
            // tip is hidden.
            if (key != Guide8289Key) return;
            if (_tipBtnList != null) _tipBtnList.SetActive(true);
            GuideNodeUtility.SetTip(_tip20, _tipFrame20, true);
            AlignStudentSkillTips();
            GuideNodeUtility.SetTip(_tip21, _tipFrame21, false);
        }
        private static bool IsTipClickable(GameObject tip)
        {
            // `activeSelf` only, so a tip counts as clickable even when a parent node is inactive.
            return tip != null && tip.activeSelf;
        }
        /// <summary>
        /// Starts the first guided battle. `_hidingForBattle` makes the hide keep `IsGuideRunning`
        /// true through the battle.
        /// </summary>
        private void SendEnter1_1()
        {
            if (!MainChapterUnlock.CheckOpenBeforeEnter(GuideChapterKey)) return;
            _hidingForBattle = true;
            HideCanvas();
            Singleton<CacheData>.Inst.SetCardGameType(CardGameTypeEnum.RoomPVE);
            var character = Singleton<CharacterTable>.Inst.FindDataByID(GuideCharacterID);
            // A missing character row falls back to an empty skill list rather than failing the
            // request.
            List<int> skills = character != null ? character.CHARACTERS_DEFAULT_SKILLS : new List<int>();
            Singleton<ClientSend>.Inst.RoomPVE("", GuideChapterKey, "", GuideRoomSceneID, GuideCharacterID, skills);
        }
        private void OnClickTip1Button()
        {
            // Opening step: the key advances, the map-level tip for scene 1 appears, and the map
            // is locked to the first stage before it opens.
            if (!IsTipClickable(_tip1)) return;
            HideTipFrameForTransition();
            AdvanceContent();
            GuideNodeUtility.SetTip(_tip1, _tipFrame1, false);
            GuideNodeUtility.SetTip(_tip2, _tipFrame2, true);
            TrackMapLevelNode(_tip2, 1, _tip2Btn, _tipFrame2Ani);
            Singleton<CacheData>.Inst.LastMainStoryChapterKey = GuideChapterKey;
            Singleton<CacheData>.Inst.LastMainStorySceneIndex = GuideSceneIndex;
            Singleton<CacheData>.Inst.GuideLockMapToFirstStage = true;
            Singleton<UICreationService>.Inst.OpenMainStory(GuardedOpenCallback(() =>
            {
                MainStoryEvent.Trigger(MainStoryEventType.ShowMainStory);
                LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.MainStory);
                PlayTipFrameEnterBounce();
            }));
        }
        private void OnClickTip2Button()
        {
            if (!IsTipClickable(_tip2)) return;
            // Checked here as well as in `SendEnter1_1`, so the tip stays up when the chapter is
            // still locked.
            if (!MainChapterUnlock.CheckOpenBeforeEnter(GuideChapterKey)) return;
            GuideNodeUtility.SetTip(_tip2, _tipFrame2, false);
            SendEnter1_1();
        }
        private void OnClickTip5Button()
        {
            if (!IsTipClickable(_tip5)) return;
            HideTipFrameForTransition();
            GuideNodeUtility.SetTip(_tip5, _tipFrame5, false);
            // Already on the character page, the list step opens at once; otherwise it waits for
            // the page to load.
            if (Singleton<CacheData>.Inst.NowLobbyTarget == LobbyTarget.Character)
            {
                OpenGuideStep8282();
                return;
            }
            WaitingEvent.Trigger(WaitingEventType.StartWaiting);
            Singleton<UICreationService>.Inst.OpenCharacter(GuardedOpenCallback(() =>
            {
                WaitingEvent.Trigger(WaitingEventType.EndWaiting);
                LobbyCharacterEvent.Trigger(LobbyCharacterEventType.SetCharacterList, 0, 0, Singleton<CacheData>.Inst.CharacterListInfo);
                LobbyCharacterEvent.Trigger(LobbyCharacterEventType.SetSkinListInfo, 0, 0, null, null, Singleton<CacheData>.Inst.SkinListInfo);
                LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Character);
                OpenGuideStep8282();
            }, endWaitingOnAbort: true), null);
        }
        /// <summary>
        /// Shows the character-list step with the dialogue parked low and tip 6 tracking the guide
        /// character's list item.
        /// </summary>
        private void OpenGuideStep8282()
        {
            if (_block != null) _block.SetActive(true);
            if (_imgBg != null) _imgBg.SetActive(true);
            SetTipFramePosY(TipFrameClosedPosY);
            if (_tipBtnList != null) _tipBtnList.SetActive(true);
            GuideNodeUtility.SetTip(_tip6, _tipFrame6, true);
            TrackCharacterListTip();
            SetContent(Guide8282Key);
            PlayTipFrameEnterBounce();
        }
        private void OnClickTip6Button()
        {
            if (!IsTipClickable(_tip6)) return;
            HideTipFrameForTransition();
            GuideNodeUtility.SetTip(_tip6, _tipFrame6, false);
            LobbyEvent.Trigger(LobbyEventType.HideLobbyBottom);
            StudentSkillEvent.Trigger(StudentSkillEventType.Open, GuideCharacterID);
            // The frost segment uses tip 15 and key 8286 with the dialogue high, at +300. The
            // first segment uses tip 7 and key 8283 low, at -1030.
            bool frost = IsFrostSegment;
            SetTipFramePosY(frost ? TipFrame8286PosY : TipFrame8283PosY);
            if (_tipBtnList != null) _tipBtnList.SetActive(true);
            GameObject skillTip = frost ? _tip15 : _tip7;
            GameObject skillTipFrame = frost ? _tipFrame15 : _tipFrame7;
            OpenSkillTip(skillTip, skillTipFrame);
            AlignStudentSkillTips();
            SetContent(frost ? Guide8286Key : Guide8283Key);
            PlayTipFrameEnterBounce();
        }
        private void OpenSkillTip(GameObject skillTip, GameObject skillTipFrame)
        {
            GuideNodeUtility.SetTip(skillTip, skillTipFrame, true);
        }
        private void OnClickTip7Button()
        {
            OpenGuideSkillInfoStep(_tip7, _tipFrame7, GuideSkillID, Guide8284Key);
        }
        private void OnClickTip15Button()
        {
            OpenGuideSkillInfoStep(_tip15, _tipFrame15, GuideFrostSkillID, Guide8287Key);
        }
        /// <summary>
        /// Shared by the normal and frost skill tips. It selects the skill, then points tip 8 at
        /// the level-up button with the given text.
        /// </summary>
        private void OpenGuideSkillInfoStep(GameObject fromTip, GameObject fromTipFrame, int skillID, int contentKey)
        {
            if (!IsTipClickable(fromTip)) return;
            HideTipFrameForTransition();
            GuideNodeUtility.SetTip(fromTip, fromTipFrame, false);
            SelectGuideSkill(skillID);
            SetTipFramePosY(TipFrame8289PosY);
            if (_tipBtnList != null) _tipBtnList.SetActive(true);
            GuideNodeUtility.SetTip(_tip8, _tipFrame8, true);
            AlignStudentSkillTips();
            SetContent(contentKey);
            PlayTipFrameEnterBounce();
        }
        private static void SelectGuideSkill(int skillID)
        {
            // Does nothing when the student skill canvas is not registered.
            if (MonoSingleton<Lobby.LobbyServiceLocator>.Inst.TryGetService<CanvasStudentSkill>(out var studentSkill))
                studentSkill.SelectSkillForGuide(skillID);
        }
        private void OnClickTip8Button()
        {
            if (!IsTipClickable(_tip8)) return;
            GuideNodeUtility.SetTip(_tip8, _tipFrame8, false);
            if (_tipBtnList != null) _tipBtnList.SetActive(false);
            // If the skill is already at the upgraded level, no request is sent and the done text
            // follows. This keeps a replayed step from upgrading twice.
            if (IsGuideSkillUpgraded(CurrentGuideSkillID))
            {
                ShowGuideSkillUpgradeDone().Forget();
                return;
            }
            var items = new List<CharacterSkillLevelUpItem>
            {
                new CharacterSkillLevelUpItem { SkillID = CurrentGuideSkillID, Crystal = 0L }
            };
            // Zero crystals are sent with the request. The result arrives as a SkillLevelUp event,
            // handled in `OnEventTrigger(LobbyCharacterEvent)`.
            Singleton<ClientSend>.Inst.CharacterSkillLevelUp(GuideCharacterID, items, false, "");
            SoundEvent.Trigger(SoundEventType.PlaySFX, SceneType.Lobby, SoundStateType.Once, "LevelUpSkill",
                false, false, 0f, 0f, false, null, false, null, false);
            _waitingSkillUpgrade = true;
            // The blocker stays up with the tip text hidden, so nothing can be clicked until the
            // upgrade result arrives.
            if (_block != null) _block.SetActive(true);
            if (_imgBg != null) _imgBg.SetActive(false);
            SetTipObjVisible(false);
        }
        private void OnClickTip9Button()
        {
            // Starts a battle from the lobby battle tip. The canvas hides, with the guide still
            // marked running, before the match character screen opens.
            if (!IsTipClickable(_tip9)) return;
            GuideNodeUtility.SetTip(_tip9, _tipFrame9, false);
            Singleton<CacheData>.Inst.SetCardGameType(CardGameTypeEnum.None);
            _tip9BattlePending = Singleton<UserEditorHandler>.Inst.GuideStatePoint == Guide8277Key;
            Singleton<BaseCreate>.Inst.CloneFightMatchCharacter(GuardedOpenCallback(() =>
            {
                FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OpenFightMatchCharacter,
                    GuideCharacterID, false, false, true, 0, false, 0f, null);
            }));
            _hidingForBattle = true;
            HideCanvas();
        }
        /// <summary>
        /// Public entry for restoring saved progress. It ignores 0, the done key, a running guide,
        /// a pending 8339 sequence and an active session point. It restores at once only in the
        /// lobby with no loading screen and no battle; otherwise it sets `PendingGuideRestore` for
        /// `ConsumePendingRestore`.
        /// </summary>
        public void TryRestoreGuide()
        {
            int savedKey = Singleton<UserEditorHandler>.Inst.GuideStatePoint;
            if (savedKey == 0) return;
            if (savedKey == GuideDoneKey) return;
            if (Singleton<CacheData>.Inst.IsGuideRunning) return;
            if (_waiting8339Show) return;
            if (Singleton<CacheData>.Inst.GuideStatePoint != 0) return;
            if (!_loadingShowing && !_inBattleWindow
                && Singleton<CacheData>.Inst.GetNowPosition() == NowPosition.Lobby)
            {
                RestoreFromStatePoint(savedKey);
                return;
            }
            Singleton<CacheData>.Inst.PendingGuideRestore = true;
        }
        public void OnEventTrigger(CavLoadingEvent events)
        {
            switch (events.Type)
            {
                case CavLoadingEventType.ShowLoop:
                    _loadingShowing = true;
                    break;
                case CavLoadingEventType.HideLoop:
                    _loadingShowing = false;
                    // When loading ends, a paused gacha step takes priority. Only if it did not
                    // resume does the normal restore or fresh start run.
                    if (!TryResumeGachaBalancePause())
                    {
                        ConsumePendingRestore();
                        TryStartFreshGuide();
                    }
                    break;
            }
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();
            // Called first so that `RootTransformCache` and the base setup are ready for the
            // lookups below.
            gameObject.GetOrAddComponent<Character>().Initialization();
            _canvas = GetComponent<Canvas>();

			// Every node is looked up by name. A missing node leaves its field null, and every
			// later use checks for null.
			_tipBtnList = Utilities.Select(RootTransformCache, transform, "TipBtnList");
            _tip1 = Utilities.Select(RootTransformCache, transform, "Tip1");
            _tip2 = Utilities.Select(RootTransformCache, transform, "Tip2");
            _tipFrame1 = Utilities.Select(RootTransformCache, transform, "TipFrame1");
            _tipFrame2 = Utilities.Select(RootTransformCache, transform, "TipFrame2");
            _tipFrame3 = Utilities.Select(RootTransformCache, transform, "TipFrame3");
            _tipFrame4 = Utilities.Select(RootTransformCache, transform, "TipFrame4");

            _tip5 = Utilities.Select(RootTransformCache, transform, "Tip5");
            _tip6 = Utilities.Select(RootTransformCache, transform, "Tip6");
            _tip7 = Utilities.Select(RootTransformCache, transform, "Tip7");
            _tip8 = Utilities.Select(RootTransformCache, transform, "Tip8");
            _tipFrame5 = Utilities.Select(RootTransformCache, transform, "TipFrame5");
            _tipFrame6 = Utilities.Select(RootTransformCache, transform, "TipFrame6");
            _tipFrame7 = Utilities.Select(RootTransformCache, transform, "TipFrame7");
            _tipFrame8 = Utilities.Select(RootTransformCache, transform, "TipFrame8");

            _tip9 = Utilities.Select(RootTransformCache, transform, "Tip9");
            _tipFrame9 = Utilities.Select(RootTransformCache, transform, "TipFrame9");
            // The button and frame children are cast to RectTransform. A plain Transform gives
            // null and that tip is never aligned.
            _tip9Btn = GuideNodeUtility.FindChildByName(_tip9, "btn_Tip")?.transform as RectTransform;
            _tipFrame9Ani = GuideNodeUtility.FindChildByName(_tipFrame9, "FrameAni")?.transform as RectTransform;

            _tip10 = Utilities.Select(RootTransformCache, transform, "Tip10");
            _tipFrame10 = Utilities.Select(RootTransformCache, transform, "TipFrame10");
            _tip10Btn = GuideNodeUtility.FindChildByName(_tip10, "btn_Tip")?.transform as RectTransform;
            _tipFrame10Ani = GuideNodeUtility.FindChildByName(_tipFrame10, "FrameAni")?.transform as RectTransform;

            _tip11 = Utilities.Select(RootTransformCache, transform, "Tip11");
            _tipFrame11 = Utilities.Select(RootTransformCache, transform, "TipFrame11");
            _tip11Btn = GuideNodeUtility.FindChildByName(_tip11, "btn_Tip")?.transform as RectTransform;
            _tipFrame11Ani = GuideNodeUtility.FindChildByName(_tipFrame11, "FrameAni")?.transform as RectTransform;

            _tip12 = Utilities.Select(RootTransformCache, transform, "Tip12");
            _tipFrame12 = Utilities.Select(RootTransformCache, transform, "TipFrame12");
            _tip12Btn = GuideNodeUtility.FindChildByName(_tip12, "btn_Tip")?.transform as RectTransform;
            _tipFrame12Ani = GuideNodeUtility.FindChildByName(_tipFrame12, "FrameAni")?.transform as RectTransform;

            _tip13 = Utilities.Select(RootTransformCache, transform, "Tip13");
            _tipFrame13 = Utilities.Select(RootTransformCache, transform, "TipFrame13");
            _tip13Btn = GuideNodeUtility.FindChildByName(_tip13, "btn_Tip")?.transform as RectTransform;
            _tipFrame13Ani = GuideNodeUtility.FindChildByName(_tipFrame13, "FrameAni")?.transform as RectTransform;
            // Tip 13's spine child is recorded so its scale, rotation, position and starting
            // animation can be put back later.
            _tipFrame13Spine = GuideNodeUtility.FindChildByName(_tipFrame13, "frame1 (1)")?.transform;
            if (_tipFrame13Spine != null)
            {
                _tipFrame13SpineBaseScale = _tipFrame13Spine.localScale;
                _tipFrame13SpineBaseRotation = _tipFrame13Spine.localRotation;
                _tipFrame13SpineBasePosition = _tipFrame13Spine.localPosition;
                _tipFrame13Graphic = _tipFrame13Spine.GetComponent<SkeletonGraphic>();
                if (_tipFrame13Graphic != null)
                    _tipFrame13BaseAnimation = _tipFrame13Graphic.startingAnimation;
            }
            if (_tip13Btn != null) _tip13BtnBaseSize = _tip13Btn.sizeDelta;

            _tip14 = Utilities.Select(RootTransformCache, transform, "Tip14");
            _tipFrame14 = Utilities.Select(RootTransformCache, transform, "TipFrame14");
            _tip14Btn = GuideNodeUtility.FindChildByName(_tip14, "btn_Tip")?.transform as RectTransform;
            _tipFrame14Ani = GuideNodeUtility.FindChildByName(_tipFrame14, "FrameAni")?.transform as RectTransform;

            _tip15 = Utilities.Select(RootTransformCache, transform, "Tip15");
            _tipFrame15 = Utilities.Select(RootTransformCache, transform, "TipFrame15");
            _tip7Btn = GuideNodeUtility.FindChildByName(_tip7, "btn_Tip")?.transform as RectTransform;
            _tipFrame7Ani = GuideNodeUtility.FindChildByName(_tipFrame7, "FrameAni")?.transform as RectTransform;
            _tip15Btn = GuideNodeUtility.FindChildByName(_tip15, "btn_Tip")?.transform as RectTransform;
            _tipFrame15Ani = GuideNodeUtility.FindChildByName(_tipFrame15, "FrameAni")?.transform as RectTransform;
            _tip16 = Utilities.Select(RootTransformCache, transform, "Tip16");
            _tipFrame16 = Utilities.Select(RootTransformCache, transform, "TipFrame16");
            _tip16Btn = GuideNodeUtility.FindChildByName(_tip16, "btn_Tip")?.transform as RectTransform;
            _tipFrame16Ani = GuideNodeUtility.FindChildByName(_tipFrame16, "FrameAni")?.transform as RectTransform;

            _tip17 = Utilities.Select(RootTransformCache, transform, "Tip17");
            _tipFrame17 = Utilities.Select(RootTransformCache, transform, "TipFrame17");
            _tip17Btn = GuideNodeUtility.FindChildByName(_tip17, "btn_Tip")?.transform as RectTransform;
            _tipFrame17Ani = GuideNodeUtility.FindChildByName(_tipFrame17, "FrameAni")?.transform as RectTransform;
            _tipFrame17Spine = GuideNodeUtility.FindChildByName(_tipFrame17, "frame1 (1)")?.transform;
            if (_tip17Btn != null) _tip17BtnBaseSize = _tip17Btn.sizeDelta;
            if (_tipFrame17Spine != null) _tipFrame17SpineBaseScale = _tipFrame17Spine.localScale;

            _tip18 = Utilities.Select(RootTransformCache, transform, "Tip18");
            _tipFrame18 = Utilities.Select(RootTransformCache, transform, "TipFrame18");
            _tip19 = Utilities.Select(RootTransformCache, transform, "Tip19");
            _tipFrame19 = Utilities.Select(RootTransformCache, transform, "TipFrame19");
            _tip20 = Utilities.Select(RootTransformCache, transform, "Tip20");
            _tipFrame20 = Utilities.Select(RootTransformCache, transform, "TipFrame20");
            _tip21 = Utilities.Select(RootTransformCache, transform, "Tip21");
            _tipFrame21 = Utilities.Select(RootTransformCache, transform, "TipFrame21");
            _tipFrame22 = Utilities.Select(RootTransformCache, transform, "TipFrame22");

            _tip20Btn = GuideNodeUtility.FindChildByName(_tip20, "btn_Tip")?.transform as RectTransform;
            _tipFrame20Ani = GuideNodeUtility.FindChildByName(_tipFrame20, "FrameAni")?.transform as RectTransform;
            _tip1Btn = GuideNodeUtility.FindChildByName(_tip1, "btn_Tip")?.transform as RectTransform;
            _tipFrame1Ani = GuideNodeUtility.FindChildByName(_tipFrame1, "FrameAni")?.transform as RectTransform;
            _tip2Btn = GuideNodeUtility.FindChildByName(_tip2, "btn_Tip")?.transform as RectTransform;
            _tipFrame2Ani = GuideNodeUtility.FindChildByName(_tipFrame2, "FrameAni")?.transform as RectTransform;
            _tipFrame3Ani = GuideNodeUtility.FindChildByName(_tipFrame3, "FrameAni")?.transform as RectTransform;
            _tipFrame4Ani = GuideNodeUtility.FindChildByName(_tipFrame4, "FrameAni")?.transform as RectTransform;
            _tipFrame18Ani = GuideNodeUtility.FindChildByName(_tipFrame18, "FrameAni")?.transform as RectTransform;
            _tipFrame19Ani = GuideNodeUtility.FindChildByName(_tipFrame19, "FrameAni")?.transform as RectTransform;
            _tip5Btn = GuideNodeUtility.FindChildByName(_tip5, "btn_Tip")?.transform as RectTransform;
            _tipFrame5Ani = GuideNodeUtility.FindChildByName(_tipFrame5, "FrameAni")?.transform as RectTransform;
            _tip6Btn = GuideNodeUtility.FindChildByName(_tip6, "btn_Tip")?.transform as RectTransform;
            _tipFrame6Ani = GuideNodeUtility.FindChildByName(_tipFrame6, "FrameAni")?.transform as RectTransform;

            _tip23 = Utilities.Select(RootTransformCache, transform, "Tip23");
            _tipFrame23 = Utilities.Select(RootTransformCache, transform, "TipFrame23");
            _tip23Btn = GuideNodeUtility.FindChildByName(_tip23, "btn_Tip")?.transform as RectTransform;
            _tipFrame23Ani = GuideNodeUtility.FindChildByName(_tipFrame23, "FrameAni")?.transform as RectTransform;

            _tip8Btn = GuideNodeUtility.FindChildByName(_tip8, "btn_Tip")?.transform as RectTransform;
            _tipFrame8Ani = GuideNodeUtility.FindChildByName(_tipFrame8, "FrameAni")?.transform as RectTransform;
            _tipFrame8Spine = GuideNodeUtility.FindChildByName(_tipFrame8, "frame1 (1)")?.transform;
            // 只記配置值，不寫縮放；寬度會被目標節點動態寫回
            if (_tip8Btn != null) _tip8BtnBaseSize = _tip8Btn.sizeDelta;
            // Tip 8's spine scale is the base that `FitTipSizeTo` multiplies when stretching the
            // highlight.
            if (_tipFrame8Spine != null) _tipFrame8SpineBaseScale = _tipFrame8Spine.localScale;

            // tip 與動畫框在 prefab 內的位移是原始配置，先記下，再對齊目標節點時每幀重新套用。
            CacheTipFrameOffset(_tip1Btn, _tipFrame1Ani);
            // These offsets must be read before any alignment moves a node, because they come from
            // the layout as authored.
            CacheTipFrameOffset(_tip2Btn, _tipFrame2Ani);
            CacheTipFrameOffset(_tip5Btn, _tipFrame5Ani);
            CacheTipFrameOffset(_tip6Btn, _tipFrame6Ani);
            CacheTipFrameOffset(_tip7Btn, _tipFrame7Ani);
            CacheTipFrameOffset(_tip8Btn, _tipFrame8Ani);
            CacheTipFrameOffset(_tip9Btn, _tipFrame9Ani);
            CacheTipFrameOffset(_tip10Btn, _tipFrame10Ani);
            CacheTipFrameOffset(_tip11Btn, _tipFrame11Ani);
            CacheTipFrameOffset(_tip12Btn, _tipFrame12Ani);
            CacheTipFrameOffset(_tip14Btn, _tipFrame14Ani);
            CacheTipFrameOffset(_tip16Btn, _tipFrame16Ani);
            CacheTipFrameOffset(_tip17Btn, _tipFrame17Ani);
            CacheTipFrameOffset(_tip23Btn, _tipFrame23Ani);
            CacheTipFrameOffset(_tip13Btn, _tipFrame13Ani);
            CacheTipFrameOffset(_tip15Btn, _tipFrame15Ani);
            CacheTipFrameOffset(_tip20Btn, _tipFrame20Ani);
            // Map banner frames have no button to measure against, so they use a fixed offset
            // instead.
            if (_tipFrame3Ani != null) _tipFrameOffsets[_tipFrame3Ani] = MapBannerFrameAniOffset;
            if (_tipFrame4Ani != null) _tipFrameOffsets[_tipFrame4Ani] = MapBannerFrameAniOffset;
            if (_tipFrame18Ani != null) _tipFrameOffsets[_tipFrame18Ani] = MapBannerFrameAniOffset;
            if (_tipFrame19Ani != null) _tipFrameOffsets[_tipFrame19Ani] = MapBannerFrameAniOffset;

            // Every character-detail tip and the intro frame start hidden until a step shows them.
            GuideNodeUtility.SetTip(_tip20, _tipFrame20, false);
            GuideNodeUtility.SetTip(_tip21, _tipFrame21, false);
            if (_tipFrame22 != null) _tipFrame22.SetActive(false);
            GuideNodeUtility.SetTip(_tip23, _tipFrame23, false);

            var rightNineEgg = GuideNodeUtility.FindChildByName(_tipFrame20, "frame1 (1)");
            if (rightNineEgg != null) rightNineEgg.SetActive(false);
            var characterPulse = GuideNodeUtility.FindChildByName(_tipFrame21, "frame1 (1)");
            if (characterPulse != null) characterPulse.SetActive(false);

            _btnTouch = Utilities.Select(RootTransformCache, transform, "btn_touch");
            _btnSkip = Utilities.Select(RootTransformCache, transform, "btn_skip");
            // Applied right away, so the skip button is hidden before the first show in the
            // AlphaTestClient environment.
            ApplySkipVisibility();
            _imgBg = Utilities.Select(RootTransformCache, transform, "Img_BgFrame");
            _block = Utilities.Select(RootTransformCache, transform, "Block");
            _tipObj = Utilities.Select(RootTransformCache, transform, "TipObj");
            var tipFrameGo = Utilities.Select(RootTransformCache, transform, "TipFrame");
            _tipFrame = tipFrameGo != null ? tipFrameGo.GetComponent<RectTransform>() : null;
            var contentGo = Utilities.Select(RootTransformCache, transform, "txt_Content");
            _txtContent = contentGo != null ? contentGo.GetComponent<Text>() : null;
            // 直式旁白的說話角色標籤；prefab 尚未加則略過。
            var titleGo = tipFrameGo != null ? GuideNodeUtility.FindChildByName(tipFrameGo, "txtTitle") : null;
            // `_txtTitle` stays null when the node is missing, and
            // `GuideNodeUtility.ApplyTipTitle` receives that null.
            _txtTitle = titleGo != null ? titleGo.GetComponent<Text>() : null;
            // The three speaker nodes are recorded with their authored layout, which
            // `ApplyPortraitSide` later mirrors or restores.
            AddPortraitSideNode(tipFrameGo, "Mask_iconRight");
            AddPortraitSideNode(tipFrameGo, "Left");
            AddPortraitSideNode(tipFrameGo, "Img_NameBoxLeft");
        }
        /// <summary>
        /// Only RectTransform nodes are kept. The layout recorded here is the reference for every
        /// later flip.
        /// </summary>
        private void AddPortraitSideNode(GameObject tipFrame, string nodeName)
        {
            if (tipFrame == null) return;
            var nodeGo = GuideNodeUtility.FindChildByName(tipFrame, nodeName);
            if (nodeGo == null) return;
            if (nodeGo.transform is RectTransform rect)
                _portraitSideNodes.Add(new PortraitSideNode(rect));
        }
        /// <summary>
        /// Central refresh after any key change. It sets the localized text, always updates the
        /// session point, and persists only when asked. It then sets sorting order, skip visibility
        /// and portrait side from the key. Display-only steps pass false, so a restart never lands
        /// on them.
        /// </summary>
        private void RefreshContent(bool persist = true)
        {
            if (_txtContent != null)
                _txtContent.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(_contentKey.ToString());
            Singleton<CacheData>.Inst.GuideStatePoint = _contentKey;
            if (persist)
                Singleton<UserEditorHandler>.Inst.SetGuideStatePoint(_contentKey);
            if (_canvas != null)
                _canvas.sortingOrder = GetSortingOrderForKey(_contentKey);
            ApplySkipVisibility();
            ApplyPortraitSide(IsPortraitRightKey(_contentKey));
        }
        /// <summary>
        /// True only for rows of `EndingSteps` that set `PortraitRight`.
        /// </summary>
        private static bool IsPortraitRightKey(int key)
        {
            return TryGetEndingStepIndex(key, out int index) && EndingSteps[index].PortraitRight;
        }
        /// <summary>
        /// The early return keeps nodes from being rewritten on every refresh when the side stays
        /// the same.
        /// </summary>
        private void ApplyPortraitSide(bool right)
        {
            if (_portraitRight == right) return;
            _portraitRight = right;
            for (int i = 0; i < _portraitSideNodes.Count; i++)
                _portraitSideNodes[i].Apply(right);
        }
        private void ApplySkipVisibility()
        {
            if (_btnSkip != null && IsSkipDisabled) _btnSkip.SetActive(false);
        }
        /// <summary>
        /// The Tiro rows use their own sorting order. Any other key, including keys outside the
        /// table, gets 1001.
        /// </summary>
        private static int GetSortingOrderForKey(int key)
        {
            return TryGetEndingStepIndex(key, out int index) && EndingSteps[index].SortingOrder > 0
                ? EndingSteps[index].SortingOrder
                : GuideDefaultSortingOrder;
        }
        private void AdvanceContent()
        {
            // Used only in the opening sequence, where keys are consecutive.
            _contentKey++;
            RefreshContent(true);
        }
        private void SetTipFramePosY(float posY)
        {
            if (_tipFrame == null) return;
            var pos = _tipFrame.anchoredPosition;
            _tipFrame.anchoredPosition = new Vector2(pos.x, posY);
        }
        /// <summary>
        /// Collapses the dialogue to zero scale and grows it back with an overshoot after `delay`
        /// seconds. `_tipFrameBouncing` blocks guarded clicks until the tween completes. While a
        /// bounce is deferred to a tip routine, the call is ignored.
        /// </summary>
        private void PlayTipFrameEnterBounce(float delay = TipFrameBounceDelay)
        {
            if (_tipBounceDeferredToTip) return;
            if (_tipFrame == null) return;
            // 先縮到 0、標記彈跳中擋點擊，再延遲彈出。
            _tipFrame.DOKill();
            // Scale is set to zero at once, before the delayed tween, so the frame cannot flash at
            // full size during the delay.
            _tipFrame.localScale = Vector3.zero;
            _tipFrameBouncing = true;
            _tipFrame.DOScale(Vector3.one, TipFrameBounceDuration)
                .SetDelay(delay).SetEase(Ease.OutBack)
                .OnComplete(() => _tipFrameBouncing = false);
        }
        /// <summary>
        /// Collapses the dialogue without scheduling a return. It stays hidden, and clicks stay
        /// blocked, until a bounce or `ResetTipFrameScale`.
        /// </summary>
        private void HideTipFrameForTransition()
        {
            if (_tipFrame == null) return;
            _tipFrame.DOKill();
            _tipFrame.localScale = Vector3.zero;
            _tipFrameBouncing = true;
        }
        /// <summary>
        /// Undoes a deferral only if this owner still holds it. A newer deferral keeps its hidden
        /// frame.
        /// </summary>
        private void ReleaseDeferredTipFrame(int owner)
        {
            if (owner != _tipDeferOwner) return;
            _tipBounceDeferredToTip = false;
            ResetTipFrameScale();
        }
        /// <summary>
        /// Kills any running tween and snaps the frame back to full size, unblocking clicks.
        /// </summary>
        private void ResetTipFrameScale()
        {
            _tipFrameBouncing = false;
            if (_tipFrame == null) return;
            _tipFrame.DOKill();
            _tipFrame.localScale = Vector3.one;
        }
        /// <summary>
        /// Every guide button, including touch and skip, goes through the bounce guard, so a click
        /// during the bounce or while the frame is collapsed is dropped.
        /// </summary>
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            BindGuardedGuideClick(_btnTouch, OnClickTouch);
            BindGuardedGuideClick(_btnSkip, OnClickSkip);
            BindGuardedGuideClick(GuideNodeUtility.FindChildByName(_tip1, "btn_Tip"), OnClickTip1Button);
            BindGuardedGuideClick(GuideNodeUtility.FindChildByName(_tip2, "btn_Tip"), OnClickTip2Button);
            BindGuardedGuideClick(GuideNodeUtility.FindChildByName(_tip5, "btn_Tip"), OnClickTip5Button);
            BindGuardedGuideClick(GuideNodeUtility.FindChildByName(_tip6, "btn_Tip"), OnClickTip6Button);
            BindGuardedGuideClick(GuideNodeUtility.FindChildByName(_tip7, "btn_Tip"), OnClickTip7Button);
            BindGuardedGuideClick(GuideNodeUtility.FindChildByName(_tip8, "btn_Tip"), OnClickTip8Button);
            BindGuardedGuideClick(GuideNodeUtility.FindChildByName(_tip15, "btn_Tip"), OnClickTip15Button);
            BindGuardedGuideClick(GuideNodeUtility.FindChildByName(_tip9, "btn_Tip"), OnClickTip9Button);
            BindGuardedGuideClick(GuideNodeUtility.FindChildByName(_tip10, "btn_Tip"), OnClickTip10Button);
            BindGuardedGuideClick(GuideNodeUtility.FindChildByName(_tip11, "btn_Tip"), OnClickTip11Button);
            BindGuardedGuideClick(GuideNodeUtility.FindChildByName(_tip12, "btn_Tip"), OnClickTip12Button);
            BindGuardedGuideClick(GuideNodeUtility.FindChildByName(_tip13, "btn_Tip"), OnClickTip13Button);
            BindGuardedGuideClick(GuideNodeUtility.FindChildByName(_tip16, "btn_Tip"), OnClickTip16Button);
            BindGuardedGuideClick(GuideNodeUtility.FindChildByName(_tip17, "btn_Tip"), OnClickTip17Button);
            BindGuardedGuideClick(GuideNodeUtility.FindChildByName(_tip14, "btn_Tip"), OnClickTip14Button);
        }

        /// <summary>
        /// Assigns rather than adds the handler, so binding the same button again replaces its
        /// action. Null buttons are skipped.
        /// </summary>
        public static void BindGuideClick(GameObject button, Action onClick)
        {
            if (button == null) return;
            var clickEvent = button.GetOrAddComponent<ClickEvent>();
            clickEvent.OnClickCall = onClick;
            clickEvent.ClickCooldown = GuideClickCooldown;
        }
        private void BindGuardedGuideClick(GameObject button, Action onClick)
        {
            BindGuideClick(button, () =>
            {
                if (_tipFrameBouncing) return;
                onClick();
            });
        }
        protected override void InitializeData()
        {
            base.InitializeData();
            // The canvas starts hidden; only restore or fresh-start paths show it.
            HideCanvas();
        }
        /// <summary>
        /// Clears every shown-once flag and sets the persisted point to 0. `ShowCanvas` then starts
        /// the opening at `ContentKeyStart` without persisting it.
        /// </summary>
        public void RestartForQa()
        {
            ResetGuideModeFlags();
            Singleton<CacheData>.Inst.PendingGuideRestore = false;
            Singleton<CacheData>.Inst.GuideLockMapToFirstStage = false;
            Singleton<UserEditorHandler>.Inst.SetGuide8335Shown(0);
            Singleton<UserEditorHandler>.Inst.SetGuideWinIntroShown(0);
            Singleton<UserEditorHandler>.Inst.SetGuideBattle11Shown(0);
            Singleton<UserEditorHandler>.Inst.SetGuideBattle12Shown(0);
            Singleton<UserEditorHandler>.Inst.SetGuideBattle13Shown(0);
            Singleton<UserEditorHandler>.Inst.SetGuideBattle14Shown(0);
            Singleton<UserEditorHandler>.Inst.SetGuideFrostSegment(0);
            Singleton<UserEditorHandler>.Inst.SetGuideStatePoint(0);
            ShowCanvas();
        }
        /// <summary>
        /// Resets the overlay to the opening layout and marks the guide running. Callers that show
        /// another step call this first and set their key afterwards, because this resets
        /// `_contentKey` to `ContentKeyStart`. `CloseAllTips` stops tracking loops, and bumping
        /// `_tipDeferOwner` orphans any pending deferred bounce.
        /// </summary>
        public override void ShowCanvas()
        {
            base.ShowCanvas();
            _hidingForBattle = false;
            _mapBannerOnly = false;
            Singleton<CacheData>.Inst.IsGuideRunning = true;
            if (_tipBtnList != null) _tipBtnList.SetActive(false);
            if (_imgBg != null) _imgBg.SetActive(true);
            CloseAllTips();
            if (_tipFrame != null) _tipFrame.gameObject.SetActive(true);
            SetTipObjVisible(true);
            GuideNodeUtility.ApplyTipTitle(_txtTitle);
            if (_btnTouch != null) _btnTouch.SetActive(true);
            SetTipFramePosY(0f);
            _tipBounceDeferredToTip = false;
            _tipDeferOwner++;
            ResetTipFrameScale();
            _contentKey = ContentKeyStart;
            // Not persisted, so a step that calls `ShowCanvas` and then sets its own key never
            // saves the opening key by accident.
            RefreshContent(persist: false);
        }
        /// <summary>
        /// Banner cleanup always runs. A battle hide returns before `IsGuideRunning` changes. A
        /// keep-progress hide clears running and consumes its flag. Any other hide of a running
        /// guide marks the session point as done; only skip and finish also persist that.
        /// </summary>
        public override void HideCanvas()
        {
            base.HideCanvas();
            ResetTipFrameScale();
            if (_mapBannerOnly)
            {
                _mapBannerOnly = false;
                HideMapBanners();
            }
            if (_hidingForBattle) return;
            bool wasFullGuide = Singleton<CacheData>.Inst.IsGuideRunning;
            Singleton<CacheData>.Inst.IsGuideRunning = false;
            if (_hideKeepProgress)
            {
                _hideKeepProgress = false;
                return;
            }
            // Only the session value is set here. `OnClickSkip` and `FinishGuideWithShrink`
            // persist the done key themselves.
            if (wasFullGuide)
                Singleton<CacheData>.Inst.GuideStatePoint = GuideDoneKey;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<GameEvent>(this);
            EventMGR.Subscribe<FightMatchCharacterEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<CavLoadingEvent>(this);
            EventMGR.Subscribe<BaseService.BaseServiceEvent>(this);
            EventMGR.Subscribe<ItemEvent>(this);
            EventMGR.Subscribe<MainStoryEvent>(this);
            EventMGR.Subscribe<LobbyCharacterEvent>(this);
            EventMGR.Subscribe<AwardEvent>(this);
            EventMGR.Subscribe<TiroEvent>(this);
            EventMGR.Subscribe<AccountUpLvEvent>(this);
            EventMGR.Subscribe<GachaEvent>(this);
            EventMGR.Subscribe<WalletEvent>(this);
            EventMGR.Subscribe<GetCharacterEvent>(this);
        }
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<GameEvent>(this);
            EventMGR.UnSubscribe<FightMatchCharacterEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<CavLoadingEvent>(this);
            EventMGR.UnSubscribe<BaseService.BaseServiceEvent>(this);
            EventMGR.UnSubscribe<ItemEvent>(this);
            EventMGR.UnSubscribe<MainStoryEvent>(this);
            EventMGR.UnSubscribe<LobbyCharacterEvent>(this);
            EventMGR.UnSubscribe<AwardEvent>(this);
            EventMGR.UnSubscribe<TiroEvent>(this);
            EventMGR.UnSubscribe<AccountUpLvEvent>(this);
            EventMGR.UnSubscribe<GachaEvent>(this);
            EventMGR.UnSubscribe<WalletEvent>(this);
            EventMGR.UnSubscribe<GetCharacterEvent>(this);
        }
        /// <summary>
        /// Starts true, so nothing is restored or started before the first loading loop ends.
        /// </summary>
        private bool _loadingShowing = true;

        public void OnEventTrigger(ItemEvent events)
        {
            // The confirm click on the reward window finishes a pending pass claim.
            if (events.Type != ItemEventType.GetItemConfirmClicked) return;
            if (_waitingPassClaimClose) AdvancePassClaimAfterClose();
        }
        /// <summary>
        /// Closes the pass and shows the final row 8368, whose touch finishes the guide.
        /// </summary>
        private void AdvancePassClaimAfterClose()
        {
            _waitingPassClaimClose = false;
            BackEvent.Trigger(BackEventType.CloseGamePass);
            ShowEndingStepByKey(Guide8368Key);
            PlayTipFrameEnterBounce();
        }
        /// <summary>
        /// For a claim that gave nothing: any pending reward confirm is consumed, then the guide
        /// moves on as if the window had closed.
        /// </summary>
        public void OnPassClaimNoReward()
        {
            if (!_waitingPassClaimClose) return;
            ConsumeRewardConfirm();
            AdvancePassClaimAfterClose();
        }
        public bool IsWaitingPassClaim() => _waitingPassClaimClose;
        /// <summary>
        /// On a failed claim the pass is opened again at 8293, so the claim-all tip can be tried
        /// again.
        /// </summary>
        public void OnPassClaimFailed()
        {
            if (!_waitingPassClaimClose) return;
            _waitingPassClaimClose = false;
            ConsumeRewardConfirm();
            OpenBattlePassThen(Guide8293Key);
        }
        /// <summary>
        /// Balance errors persist 8344 and pause the guide until the plain lobby is reached. There
        /// `TryResumeGachaBalancePause` shows the gacha entry step 8342. Any other error shows the
        /// spin step 8344 again at once.
        /// </summary>
        public void OnGachaspinFailed(int e)
        {
            if (!_waitingGachaResult) return;
            _waitingGachaResult = false;
            Singleton<CacheData>.Inst.IsGuideGachaSpin = false;
            if (e == ErrorGachaBalanceNotEnough || e == ErrorGachaSeatBalanceNotEnough)
            {
                // 餘額不足時教學停在抽卡步驟，GuideStatePoint 同時寫回伺服器。
                Singleton<CacheData>.Inst.GuideStatePoint = Guide8344Key;
                Singleton<UserEditorHandler>.Inst.SetGuideStatePoint(Guide8344Key);
                _pausedForGachaBalance = true;
                ShowGachaBalanceNotEnoughAsync().Forget();
                return;
            }
            ShowEndingStepByKey(Guide8344Key);
        }
        /// <summary>
        /// Shows an OK box with an empty title. The result is awaited but not used, and nothing
        /// happens when the message box service is missing.
        /// </summary>
        private static async UniTaskVoid ShowGachaBalanceNotEnoughAsync()
        {
            var messageBox = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>();
            if (messageBox == null) return;
            await messageBox.ShowOKWindowResult("", MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocalizationKeyBalanceNotEnough));
        }
        /// <summary>
        /// Returns the flag and clears it in one call, so only the first caller sees true.
        /// </summary>
        public bool ConsumeRewardConfirm()
        {
            bool pending = _rewardConfirmPending;
            _rewardConfirmPending = false;
            return pending;
        }
        public void OnEventTrigger(BaseService.BaseServiceEvent events)
        {
            // On logout all step flags reset and the canvas hides keeping progress, so the next
            // login can restore from the saved key.
            if (events.Type != BaseService.BaseServiceEventType.TriggerLogOut) return;
            ResetGuideModeFlags();
            CloseAllTips();
            _hideKeepProgress = true;
            HideCanvas();
        }
        private void OnClickSkip()
        {
            // Skipping resets all flags and clears the pending restore and map lock.
            if (IsSkipDisabled) return;
            ResetGuideModeFlags();
            Singleton<CacheData>.Inst.PendingGuideRestore = false;
            Singleton<CacheData>.Inst.GuideLockMapToFirstStage = false;
            // Read before `HideCanvas`, which clears it. When only a banner or grind tip was
            // showing, the guide is hidden but not marked complete.
            bool wasRunning = Singleton<CacheData>.Inst.IsGuideRunning;
            HideCanvas();
            if (!wasRunning) return;
            Singleton<UserEditorHandler>.Inst.SetGuideStatePoint(GuideDoneKey);
            AnalyticsGuideTracker.LogGuideComplete(skipped: true);
            Lobby.MonthlySignEntry.RequestState();
        }
        public void OnEventTrigger(GameEvent events)
        {
            switch (events.Type)
            {
                case GameEventType.TableResult:
                    // First-clear is computed before `RecordGuideSceneCleared` adds this scene to
                    // the session record; otherwise `IsGuideSceneCleared` would already report
                    // true for this win. For example, a first win of scene 2 gives true, and the
                    // same scene won again gives false.
                    _lastBattleWon = IsSelfVictory(events.TableResult);
                    _lastBattleGuideFirstClear = _lastBattleWon
                        && _battleChapterKey == GuideChapterKey
                        && _battleSceneId >= 1
                        && _battleSceneId <= 5
                        && !IsGuideSceneCleared(_battleSceneId);
                    _awaitingVictoryWalk = WillShowVictoryWalkBanner();
                    if (_lastBattleWon) RecordGuideSceneCleared(_battleChapterKey, _battleSceneId);
                    break;
                // On the result screen of a qualifying win, only a blocker is shown until the
                // score count finishes.
                case GameEventType.ResultButtonShow:
                    if (!IsSecondWinResultIntro()) break;
                    _secondWinIntroMode = true;
                    ShowVictoryIntroBlock();
                    break;
                case GameEventType.ResultFractionDone:
                    // Also reached when `ResultButtonShow` was missed. The intro is marked shown
                    // and persisted here, so it plays once per account.
                    if (!_secondWinIntroMode && !IsSecondWinResultIntro()) break;
                    _secondWinIntroMode = true;
                    Singleton<UserEditorHandler>.Inst.SetGuideWinIntroShown(1);
                    ShowGuide8380();
                    break;
                // Battle setup records chapter and scene and clears the per-battle flags. A
                // running guide hides for battle. A visible banner or grind tip hides keeping
                // progress.
                case GameEventType.TableInit:
                    _inBattleWindow = true;
                    _battleChapterKey = events.TableInit?.ChapterMainKey;
                    _battleSceneId = events.TableInit != null ? events.TableInit.GetChapterSceneIndex() : -1;
                    _lastBattleGuideFirstClear = false;
                    _awaitingVictoryWalk = false;
                    if (Singleton<CacheData>.Inst.IsGuideRunning)
                    {
                        _hidingForBattle = true;
                        HideCanvas();
                    }
                    else if (IsGuideCanvasVisible())
                    {
                        GuideNodeUtility.SetTip(_tip9, _tipFrame9, false);
                        _hideKeepProgress = true;
                        HideCanvas();
                    }
                    break;
            }
        }
        public void OnEventTrigger(TiroEvent events)
        {
            // A failed Tiro claim skips ahead to 8361 instead of waiting for an award window.
            if (events.Type != TiroEventType.ClaimFailed) return;
            if (!_waitingTiroClaimClose) return;
            _waitingTiroClaimClose = false;
            AdvanceEndingStepByKey(Guide8360Key);
        }
        public void OnEventTrigger(AwardEvent events)
        {
            // An award appearing over 8345 hides the dialogue and parks it until the award closes.
            if (events.Type == AwardEventType.CreateAward || events.Type == AwardEventType.PlayAward)
            {
                _awardShowing = true;
                if (_contentKey == Guide8345Key && IsGuideCanvasVisible() &&
                    Singleton<UserEditorHandler>.Inst.GuideStatePoint == Guide8345Key)
                {
                    _pendingFirstWinEndShow = true;
                    _hideKeepProgress = true;
                    HideCanvas();
                }
                return;
            }
            if (events.Type != AwardEventType.Closed) return;

            // On award close the parked actions are checked in order: Tiro claim, first-win step,
            // then grind gate. At most one runs.
            _awardShowing = false;
            if (_waitingTiroClaimClose)
            {
                _waitingTiroClaimClose = false;
                AdvanceEndingStepByKey(Guide8360Key);
                return;
            }
            if (_pendingFirstWinEndShow)
            {
                _pendingFirstWinEndShow = false;
                ShowFirstWinEndStep();
                return;
            }
            if (_pendingGrindGateShow)
            {
                _pendingGrindGateShow = false;
                TryShowGrindGateStep();
            }
        }

        public void OnEventTrigger(GachaEvent events)
        {
            // Only the close of a guided spin's result moves on, and it shows 8298.
            if (events.Type != GachaEventType.ResultReadyClose) return;
            if (!_waitingGachaResult) return;
            _waitingGachaResult = false;
            ShowEndingStepByKey(Guide8298Key);
        }
        public void OnEventTrigger(AccountUpLvEvent events)
        {
            if (events.Type != AccountUpLvEventType.AccountUpLvPrizeList) return;
            // Only a prize list whose `s` field is "redpoint" triggers a gate check.
            if (events.AccountUpLvPrizeInfo?.s != "redpoint") return;
            TryShowGrindGateStep();
        }
        /// <summary>
        /// Acts only when the persisted key is a gated row, the player is idle on the plain lobby,
        /// and no battle is running. Below the gate it shows the grind tip; at or above it, it
        /// shows the real step. For example, at 8359 (gate 20) a max score of 15 gives the grind
        /// tip and 25 gives the Tiro entry step.
        /// </summary>
        private void TryShowGrindGateStep()
        {
            if (!TryGetEndingStepIndex(Singleton<UserEditorHandler>.Inst.GuideStatePoint, out int index)) return;
            GuideStep step = EndingSteps[index];
            if (step.ScoreGate <= 0) return;
            if (Singleton<CacheData>.Inst.NowLobbyTarget != LobbyTarget.Lobby) return;
            if (Singleton<CacheData>.Inst.GetNowPosition() != NowPosition.Lobby) return;
            if (_inBattleWindow) return;

            // 測試帳號初始分數可能高於 gate：只有「尚未達標」才需要刷分節點
            if (GetGuideMaxScore() >= step.ScoreGate)
            {
                // A step reached during an award window is parked until the window closes.
                if (_awardShowing)
                {
                    _pendingGrindGateShow = true;
                    return;
                }
                // The step is skipped if it is already on screen with its dialogue, so repeated
                // events do not restart it.
                if (IsGuideCanvasVisible() && _contentKey == step.Key && _tipObj != null && _tipObj.activeSelf)
                    return;
                ShowEndingStep(index);
                PlayTipFrameEnterBounce();
                return;
            }
            // The grind tip is skipped if it is already showing for this key.
            if (IsGuideCanvasVisible() && _contentKey == step.Key &&
                _tip9 != null && _tip9.activeSelf) return;
            ShowGrindStep(step.Key); // 留在刷分節點，條件達標時由 WalletRefresh 接續
        }
        /// <summary>
        /// Central handler for the end of a battle. The checks run in priority order: the gacha
        /// pause, grind states, the first guided battle (8277), and then the guide-chapter scene
        /// rules. Each branch that acts returns.
        /// </summary>
        public void OnEventTrigger(FightMatchCharacterEvent events)
        {
            if (events.Type == FightMatchCharacterEventType.OpenFightMatchCharacter)
            {
                // Opening the match screen counts as the battle window. A banner or grind tip on
                // screen hides keeping progress.
                _inBattleWindow = true;
                if (!Singleton<CacheData>.Inst.IsGuideRunning && IsGuideCanvasVisible())
                {
                    GuideNodeUtility.SetTip(_tip9, _tipFrame9, false);
                    _hideKeepProgress = true;
                    HideCanvas();
                }
                return;
            }
            if (events.Type != FightMatchCharacterEventType.FinishQuitTransition) return;

            _inBattleWindow = false;
            // The get-character show plays here at once, except on the scene-5 first-clear return.
            // There it stays pending so `ShowGuide8339AfterReturn` can wait on it before 8339.
            if (!IsGuide15FirstClearReturn()) FlushPendingBattleGetCharacter();
            if (_pausedForGachaBalance)
            {
                TryResumeGachaBalancePause();
                return;
            }
            if (IsGrindPending())
            {
                _tip9BattlePending = false;
                Singleton<CacheData>.Inst.PendingGuideRestore = false;
                ShowGrindStep(Singleton<UserEditorHandler>.Inst.GuideStatePoint);
                return;
            }
            if (IsGrindGateReached())
            {
                _tip9BattlePending = false;
                Singleton<CacheData>.Inst.PendingGuideRestore = false;
                TryShowGrindGateStep();
                return;
            }
            // Return from the first guided battle: a win leads to 8345, or is parked during an
            // award; a loss shows 8331.
            if (Singleton<UserEditorHandler>.Inst.GuideStatePoint == Guide8277Key)
            {
                _tip9BattlePending = false;
                Singleton<CacheData>.Inst.PendingGuideRestore = false;
                if (_lastBattleWon)
                {
                    if (_awardShowing)
                    {
                        _pendingFirstWinEndShow = true;
                        return;
                    }
                    ShowFirstWinEndStep();
                    return;
                }
                ShowGuide8331();
                return;
            }
            if (!IsGuideInProgress()) return;
            if (_battleChapterKey != GuideChapterKey) return;

            // The first return from scene 1 happens once per account. A win persists the result
            // hint and shows the next map banner unless a walk banner will. A loss shows 8335 and
            // then a banner.
            if (_battleSceneId == 1 && Singleton<UserEditorHandler>.Inst.Guide8335Shown == 0)
            {
                Singleton<UserEditorHandler>.Inst.SetGuide8335Shown(1);
                Singleton<CacheData>.Inst.GuideLockMapToFirstStage = false;
                if (_lastBattleWon)
                {
                    Singleton<CacheData>.Inst.GuideStatePoint = GuideResultHintKey;
                    Singleton<UserEditorHandler>.Inst.SetGuideStatePoint(GuideResultHintKey);
                    // When a walk banner is pending, the arrival event shows it instead, so two
                    // banners do not compete.
                    if (!_awaitingVictoryWalk) TryShowMapBannerOnMainStory();
                }
                else
                {
                    ShowGuide8335();
                    // `ShowGuide8335` has just persisted the result hint key, which is what lets
                    // this banner check pass.
                    TryShowGuideLoseBanner(1);
                }
                return;
            }
            // A loss in scenes 1 to 5 shows the banner for the next uncleared scene when there is
            // one.
            if (!_lastBattleWon && TryShowGuideLoseBanner(_battleSceneId)) return;
            // Runs only when the banner above could not be shown for a scene-1 loss, for example
            // when that banner node is null.
            if (!_lastBattleWon && _battleSceneId == 1
                && Singleton<UserEditorHandler>.Inst.Guide8335Shown == 1
                && Singleton<UserEditorHandler>.Inst.GuideStatePoint == GuideResultHintKey
                && FindNextGuideMapScene() > 0)
            {
                ShowGuideLose();
                return;
            }
            // A win at scene 3 while still at the result hint moves on to 8336 and the character
            // section.
            if (_battleSceneId == 3 && _lastBattleWon
                && Singleton<UserEditorHandler>.Inst.GuideStatePoint == GuideResultHintKey)
            {
                ShowGuide8336();
                return;
            }
            if (IsGuide15FirstClearReturn())
            {
                ShowGuide8339AfterReturn().Forget();
                return;
            }
            // Any other win refreshes the map banner, unless a walk banner is pending.
            if (_lastBattleWon && !_awaitingVictoryWalk) TryShowMapBannerAfterWin();
        }
        /// <summary>
        /// Only first clears of scenes 1, 2 and 4 lead to a walk banner, each once per account.
        /// Scenes 3 and 5 have their own steps.
        /// </summary>
        private bool WillShowVictoryWalkBanner()
        {
            if (!_lastBattleGuideFirstClear) return false;
            switch (_battleSceneId)
            {
                case 1:
                    return Singleton<UserEditorHandler>.Inst.GuideBattle11Shown == 0;
                case 2:
                    return Singleton<UserEditorHandler>.Inst.GuideBattle12Shown == 0;
                case 4:
                    return Singleton<UserEditorHandler>.Inst.GuideBattle14Shown == 0;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Only the two map-stage keys, the result hint and 8338, use the banner.
        /// </summary>
        private void TryShowMapBannerAfterWin()
        {
            int key = Singleton<UserEditorHandler>.Inst.GuideStatePoint;
            if (key == GuideResultHintKey || key == Guide8338Key)
                EnterMapBannerOnly(key);
        }
        /// <summary>
        /// True for a win at scene 5 while the persisted key is still 8338. The key moves to 8339
        /// afterwards, so the branch runs once.
        /// </summary>
        private bool IsGuide15FirstClearReturn()
        {
            return _battleChapterKey == GuideChapterKey && _battleSceneId == Guide15SceneId && _lastBattleWon
                && Singleton<UserEditorHandler>.Inst.GuideStatePoint == Guide8338Key;
        }
        /// <summary>
        /// Waits one second after the return, then plays any pending get-character show and waits
        /// for it. If a show played, that helper already moved to the lobby, so `ShowGuide8339`
        /// only moves to the lobby when nothing played.
        /// </summary>
        private async UniTaskVoid ShowGuide8339AfterReturn()
        {
            int guard = _asyncGuardVersion;
            _waiting8339Show = true;
            var token = this.GetCancellationTokenOnDestroy();
            await UniTask.Delay(MainStoryReturnDelayMs, cancellationToken: token);
            bool played = await PlayPendingBattleGetCharacterAndWait(guard, token);
            _waiting8339Show = false;
            if (guard != _asyncGuardVersion) return;
            ShowGuide8339(!played);
        }
        /// <summary>
        /// Resets the card game type, optionally returns to the lobby, and shows 8339 as a
        /// touch-only dialogue. The key is persisted.
        /// </summary>
        private void ShowGuide8339(bool goToLobby)
        {
            Singleton<CacheData>.Inst.SetCardGameType(CardGameTypeEnum.None);
            if (goToLobby)
            {
                LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Lobby);
                Singleton<CacheData>.Inst.SetNowPosition(NowPosition.Lobby);
            }
            ShowCanvas();
            if (_block != null) _block.SetActive(true);
            if (_imgBg != null) _imgBg.SetActive(true);
            SetTipObjVisible(true);
            if (_tipBtnList != null) _tipBtnList.SetActive(false);
            GuideNodeUtility.SetTip(_tip9, _tipFrame9, false);
            if (_btnTouch != null) _btnTouch.SetActive(true);
            _contentKey = Guide8339Key;
            SetTipFramePosY(TipFrame8339PosY);
            RefreshContent(persist: true);
            PlayTipFrameEnterBounce();
            Singleton<ClientSend>.Inst.SystemCondition();
        }
        /// <summary>
        /// Shows the battle tip with dialogue and no touch button, so only the battle button moves
        /// the guide on.
        /// </summary>
        private void ShowGuide8277()
        {
            ShowCanvas();
            if (_block != null) _block.SetActive(true);
            if (_imgBg != null) _imgBg.SetActive(true);
            SetTipObjVisible(true);
            if (_tipBtnList != null) _tipBtnList.SetActive(true);
            GuideNodeUtility.SetTip(_tip9, _tipFrame9, true);
            TrackBattleTip();
            RestoreFrameSpineLoop(_tipFrame9);
            if (_btnTouch != null) _btnTouch.SetActive(false);
            _contentKey = Guide8277Key;
            SetTipFramePosY(TipFrame8339PosY);
            RefreshContent(persist: true);
        }
        private void ShowEndingStepByKey(int key)
        {
            if (TryGetEndingStepIndex(key, out int index)) ShowEndingStep(index);
        }
        private void AdvanceEndingStepByKey(int key)
        {
            if (TryGetEndingStepIndex(key, out int index)) AdvanceEndingStep(index);
        }
        /// <summary>
        /// Linear search of the sixteen rows. Returns -1 and false for any key outside the table.
        /// </summary>
        private static bool TryGetEndingStepIndex(int key, out int index)
        {
            for (int i = 0; i < EndingSteps.Length; i++)
            {
                if (EndingSteps[i].Key == key)
                {
                    index = i;
                    return true;
                }
            }
            index = -1;
            return false;
        }
        /// <summary>
        /// Counts as 0 while no prize info is cached, so every gate reads as unmet until that data
        /// arrives.
        /// </summary>
        private static int GetGuideMaxScore()
        {
            var prizeInfo = Singleton<CacheData>.Inst.AccountUpLvPrizeInfo;
            return prizeInfo == null ? 0 : prizeInfo.MaxScore;
        }
        /// <summary>
        /// True only when the persisted key is a gated row and the score is below its gate.
        /// `IsGrindGateReached` is the opposite case; both are false for ungated or unknown keys.
        /// </summary>
        private static bool IsGrindPending()
        {
            if (!TryGetEndingStepIndex(Singleton<UserEditorHandler>.Inst.GuideStatePoint, out int index)) return false;
            int gate = EndingSteps[index].ScoreGate;
            return gate > 0 && GetGuideMaxScore() < gate;
        }
        private static bool IsGrindGateReached()
        {
            if (!TryGetEndingStepIndex(Singleton<UserEditorHandler>.Inst.GuideStatePoint, out int index)) return false;
            int gate = EndingSteps[index].ScoreGate;
            return gate > 0 && GetGuideMaxScore() >= gate;
        }
        public void OnEventTrigger(WalletEvent events)
        {
            if (events.Type != WalletEventType.WalletRefresh) return;
            // Acts only while still below the gate.
            if (!IsGrindPending()) return;
            // In the plain lobby, idle, it shows the step again. A step still below its gate draws
            // the grind tip again.
            if (Singleton<CacheData>.Inst.GetNowPosition() == NowPosition.Lobby)
            {
                if (Singleton<CacheData>.Inst.NowLobbyTarget != LobbyTarget.Lobby) return;
                if (_inBattleWindow || _loadingShowing) return;
                if (IsGuideCanvasVisible() && _tip9 != null && _tip9.activeSelf) return;
                ShowEndingStepByKey(Singleton<UserEditorHandler>.Inst.GuideStatePoint);
                return;
            }
            // Outside the lobby, a visible grind tip hides keeping progress.
            if (!IsGuideCanvasVisible()) return;
            GuideNodeUtility.SetTip(_tip9, _tipFrame9, false);
            _hideKeepProgress = true;
            HideCanvas();
        }
        public void OnEventTrigger(LobbyEvent events)
        {
            // A lobby reset clears every step flag and tip and hides keeping progress.
            if (events.Type == LobbyEventType.LobbyStatusReset)
            {
                ResetGuideModeFlags();
                CloseAllTips();
                _hideKeepProgress = true;
                HideCanvas();
                return;
            }
            if (events.Type != LobbyEventType.GoTo) return;
            // Leaving for anything other than the main-story views drops a pending walk banner.
            if (events.LobbyTarget != LobbyTarget.MainStory && events.LobbyTarget != LobbyTarget.FocusMainStory
                && events.LobbyTarget != LobbyTarget.Plot && events.LobbyTarget != LobbyTarget.MainStoryChapter)
                _awaitingVictoryWalk = false;
            // Entering the main story can bring up a map banner; leaving to other views collapses
            // banner-only mode. FocusMainStory does neither.
            if (events.LobbyTarget == LobbyTarget.MainStory) TryShowMapBannerOnMainStory();
            else if (events.LobbyTarget != LobbyTarget.FocusMainStory) CollapseMapBannerOnly();
            // The shop and gacha waits are checked before the generic lobby logic, so the tip 13
            // sequence gets its event.
            if (_waitingShopPageOpen && events.LobbyTarget == LobbyTarget.Shop)
            {
                _waitingShopPageOpen = false;
                ShowMallLibraryTabTip();
                return;
            }
            if (_waitingGachaPageOpen && events.LobbyTarget == LobbyTarget.Gacha)
            {
                _waitingGachaPageOpen = false;
                AdvanceEndingStepByKey(Guide8342Key);
                PlayTipFrameEnterBounce();
                return;
            }
            if (_pausedForGachaBalance && events.LobbyTarget == LobbyTarget.Lobby)
            {
                TryResumeGachaBalancePause();
                return;
            }
            // While below the gate, the lobby shows the grind tip; any other target hides it.
            if (IsGrindPending())
            {
                if (events.LobbyTarget == LobbyTarget.Lobby)
                {
                    if (Singleton<CacheData>.Inst.GetNowPosition() != NowPosition.Lobby) return;
                    if (_inBattleWindow) return;
                    if (IsGuideCanvasVisible() && _tip9 != null && _tip9.activeSelf) return;
                    ShowEndingStepByKey(Singleton<UserEditorHandler>.Inst.GuideStatePoint);
                    return;
                }
                GuideNodeUtility.SetTip(_tip9, _tipFrame9, false);
                _hideKeepProgress = true;
                HideCanvas();
                return;
            }
            // The remaining checks apply only when arriving at the plain lobby.
            if (events.LobbyTarget != LobbyTarget.Lobby) return;
            if (IsGrindGateReached())
            {
                TryShowGrindGateStep();
                return;
            }
            // Reaching the lobby while the full guide shows the result hint hides it keeping
            // progress.
            if (Singleton<CacheData>.Inst.IsGuideRunning && _contentKey == GuideResultHintKey)
            {
                _hideKeepProgress = true;
                HideCanvas();
                return;
            }
            // While loading, restore and fresh start wait for `HideLoop`.
            if (_loadingShowing) return;
            ConsumePendingRestore();
            TryStartFreshGuide();
        }
        /// <summary>
        /// Resumes a gacha step paused for balance once the player is idle on the plain lobby. It
        /// shows the gacha entry step again. Returns true only when it resumed.
        /// </summary>
        private bool TryResumeGachaBalancePause()
        {
            if (!_pausedForGachaBalance) return false;
            if (_inBattleWindow || _loadingShowing) return false;
            if (Singleton<CacheData>.Inst.GetNowPosition() != NowPosition.Lobby) return false;
            if (Singleton<CacheData>.Inst.NowLobbyTarget != LobbyTarget.Lobby) return false;
            _pausedForGachaBalance = false;
            Singleton<CacheData>.Inst.PendingGuideRestore = false;
            ShowEndingStepByKey(Guide8342Key);
            PlayTipFrameEnterBounce();
            return true;
        }
        /// <summary>
        /// Starts the guide for an account with no progress: not running, not in battle, both state
        /// points at 0, tutorial status 0, in the lobby. The start key is persisted after
        /// `ShowCanvas`, which does not persist it.
        /// </summary>
        public void TryStartFreshGuide()
        {
            if (Singleton<CacheData>.Inst.IsGuideRunning) return;
            if (_inBattleWindow) return;
            if (Singleton<CacheData>.Inst.GuideStatePoint != 0) return;
            if (Singleton<UserEditorHandler>.Inst.GuideStatePoint != 0) return;
            if (Singleton<UserEditorHandler>.Inst.TutorialStatus != 0) return;
            if (Singleton<CacheData>.Inst.GetNowPosition() != NowPosition.Lobby) return;
            ShowCanvas();
            Singleton<UserEditorHandler>.Inst.SetGuideStatePoint(ContentKeyStart);
        }
        /// <summary>消耗暫存的引導恢復旗標。</summary>
        private void ConsumePendingRestore()
        {
            // Nothing happens unless a restore was requested earlier.
            if (!Singleton<CacheData>.Inst.PendingGuideRestore) return;
            if (_inBattleWindow) return; // 等下次戰鬥結束的 Lobby 事件
            // With 8339 pending, the request is dropped rather than delayed, because that sequence
            // already sets the state.
            if (_waiting8339Show)
            {
                // 8339 演出播放中不能恢復舊進度
                Singleton<CacheData>.Inst.PendingGuideRestore = false;
                return;
            }
            // The flag is cleared before the running check, so a request made while the guide was
            // already running is dropped.
            Singleton<CacheData>.Inst.PendingGuideRestore = false;
            if (Singleton<CacheData>.Inst.IsGuideRunning) return;
            RestoreFromStatePoint(Singleton<UserEditorHandler>.Inst.GuideStatePoint);
        }
        public void RestoreFromStatePoint(int savedKey)
        {
            // Maps a saved key to a step that can be shown. Flags reset first, which also makes
            // any stale async callbacks give up. Opening keys restart the opening unless the
            // server shows scene 1 cleared. In that case the saved opening key 8271, for example,
            // resumes at the result hint on the map.
            if (savedKey <= 0) return;
            if (savedKey == GuideDoneKey) return;
            ResetGuideModeFlags();
            if (savedKey <= GuideKeyMainStory)
            {
                if (HasServerClearedScene(1))
                {
                    Singleton<UserEditorHandler>.Inst.SetGuide8335Shown(1);
                    Singleton<UserEditorHandler>.Inst.SetGuideBattle11Shown(1);
                    RestoreMainStoryHint(GuideResultHintKey);
                }
                else
                {
                    Singleton<UserEditorHandler>.Inst.SetGuide8335Shown(0);
                    ShowCanvas();
                }
                return;
            }
            switch (savedKey)
            {
                // The result hint restarts the opening only if scene 1 was never cleared and its
                // banner was never shown. Otherwise it resumes on the map, at 8336 when scene 3 is
                // already cleared.
                case GuideResultHintKey:
                    if (Singleton<UserEditorHandler>.Inst.GuideBattle11Shown == 0
                        && !HasServerClearedScene(1))
                    {
                        Singleton<UserEditorHandler>.Inst.SetGuide8335Shown(0);
                        ShowCanvas();
                    }
                    else
                    {
                        if (HasServerClearedScene(3))
                        {
                            Singleton<UserEditorHandler>.Inst.SetGuideBattle11Shown(1);
                            RestoreMainStoryHint(Guide8336Key);
                        }
                        else
                        {
                            Singleton<UserEditorHandler>.Inst.SetGuideBattle11Shown(1);
                            RestoreMainStoryHint(GuideResultHintKey);
                        }
                    }
                    break;
                case Guide8336Key:
                    RestoreMainStoryHint(Guide8336Key);
                    break;
                case Guide8337Key:
                    ShowGuide8337Async().Forget();
                    break;
                case Guide8281Key:
                    ShowGuide8281();
                    break;
                case Guide8282Key:
                    RestoreGuideCharList();
                    break;
                case Guide8283Key:
                    RestoreGuideCharDetail(Guide8283Key, _tip7, _tipFrame7, false, RestoreStep.None);
                    break;
                case Guide8284Key:
                    RestoreGuideSkillInfo(Guide8284Key, tip8: true, btnTouch: false, RestoreStep.None,
                        GuideSkillID, Guide8285Key, RestoreStep.Step8285);
                    break;
                case Guide8285Key:
                    RestoreGuideSkillInfo(Guide8285Key, tip8: false, btnTouch: true, RestoreStep.Step8285,
                        GuideSkillID);
                    break;
                case Guide8289Key:
                    RestoreGuideCharDetail(Guide8289Key, null, null, true, RestoreStep.Step8289);
                    break;
                case Guide8286Key:
                    RestoreGuideCharDetail(Guide8286Key, _tip15, _tipFrame15, false, RestoreStep.None);
                    break;
                case Guide8287Key:
                    RestoreGuideSkillInfo(Guide8287Key, tip8: true, btnTouch: false, RestoreStep.None,
                        GuideFrostSkillID, Guide8288Key, RestoreStep.Step8288);
                    break;
                case Guide8288Key:
                    RestoreGuideSkillInfo(Guide8288Key, tip8: false, btnTouch: true, RestoreStep.Step8288,
                        GuideFrostSkillID);
                    break;
                // Display-only intro keys and 8380/8363 resume at 8345. Keys saved during a server
                // action resume one step earlier: 8344 at 8342, 8298 at 8362.
                case Guide8363Key:
                case Guide8380Key:
                    ShowEndingStepByKey(Guide8345Key);
                    break;
                // 8338 is restored only after scene 5 is cleared. Before that, the map banner
                // appears when the main story opens.
                case Guide8338Key:
                    if (HasServerClearedScene(Guide15SceneId)) RestoreGuide8339WithBattleGetCharacter().Forget();
                    break;
                case Guide8339Key:
                    ShowGuide8339(false);
                    break;
                case Guide8277Key:
                    ShowGuide8277();
                    break;
                case Guide8331Key:
                    ShowGuide8331();
                    break;
                case Guide8344Key:
                    ShowEndingStepByKey(Guide8342Key);
                    break;
                case Guide8298Key:
                    ShowEndingStepByKey(Guide8362Key);
                    break;
                case Guide8293Key:
                    OpenBattlePassThen(Guide8293Key);
                    break;
                case Guide8366Key:
                case Guide8367Key:
                    ShowEndingStepByKey(Guide8368Key);
                    break;
                // Keys that are not in the ending table show nothing here.
                default:
                    ShowEndingStepByKey(savedKey);
                    break;
            }
        }
        /// <summary>伺服器帳號資料顯示玩家已通關該場；ChapterSceneID 為 0 代表整章通關。</summary>
        private bool HasServerClearedScene(int sceneID)
        {
            // Uses the server's furthest point in the chapter. For example, a furthest scene of 3
            // gives true for scenes 1 to 3 and false for 4. Any other chapter gives false for all.
            var last = Singleton<CacheData>.Inst.SelfInfo?.ChapterMain?.MaxLast;
            if (last == null || last.ChapterMainKey != GuideChapterKey) return false;
            return last.ChapterSceneID >= sceneID || last.ChapterSceneID == 0;
        }
        /// <summary>
        /// Opens the main story map and then shows 8336 or the result hint. The loading indicator
        /// is ended even if a reset drops the callback.
        /// </summary>
        private void RestoreMainStoryHint(int key)
        {
            WaitingEvent.Trigger(WaitingEventType.StartWaiting);
            Singleton<CacheData>.Inst.LastMainStoryChapterKey = GuideChapterKey;
            Singleton<UICreationService>.Inst.OpenMainStory(GuardedOpenCallback(() =>
            {
                WaitingEvent.Trigger(WaitingEventType.EndWaiting);
                MainStoryEvent.Trigger(MainStoryEventType.ShowMainStory);
                LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.MainStory);
                if (key == Guide8336Key) ShowGuide8336();
                else ShowGuide8335();
            }, endWaitingOnAbort: true));
        }
        /// <summary>
        /// Restores the step mode that tells `OnClickTouch` what the touch does on a restored step.
        /// </summary>
        private void ApplyRestoreStep(RestoreStep step)
        {
            if (step == RestoreStep.Step8285) _step8285Mode = true;
            else if (step == RestoreStep.Step8289) _step8289Mode = true;
            else if (step == RestoreStep.Step8288) _step8288Mode = true;
        }
        /// <summary>
        /// Common base for restored character steps: guide running, blocker and background on,
        /// touch and tip list off until the screen is ready.
        /// </summary>
        private void RestoreCharSectionBase()
        {
            ShowCanvas();
            if (_block != null) _block.SetActive(true);
            if (_imgBg != null) _imgBg.SetActive(true);
            if (_btnTouch != null) _btnTouch.SetActive(false);
            if (_tipBtnList != null) _tipBtnList.SetActive(false);
        }
        /// <summary>
        /// Runs `onDone` at once when the character page is already open. Otherwise it runs after
        /// the page loads and its lists are sent.
        /// </summary>
        private void OpenGuideCharList(Action onDone)
        {
            if (Singleton<CacheData>.Inst.NowLobbyTarget == LobbyTarget.Character)
            {
                onDone?.Invoke();
                return;
            }
            WaitingEvent.Trigger(WaitingEventType.StartWaiting);
            Singleton<UICreationService>.Inst.OpenCharacter(GuardedOpenCallback(() =>
            {
                WaitingEvent.Trigger(WaitingEventType.EndWaiting);
                LobbyCharacterEvent.Trigger(LobbyCharacterEventType.SetCharacterList, 0, 0, Singleton<CacheData>.Inst.CharacterListInfo);
                LobbyCharacterEvent.Trigger(LobbyCharacterEventType.SetSkinListInfo, 0, 0, null, null, Singleton<CacheData>.Inst.SkinListInfo);
                LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Character);
                onDone?.Invoke();
            }, endWaitingOnAbort: true), null);
        }
        /// <summary>
        /// Each opener builds on the previous one: list, then detail, then the selected skill.
        /// Every callback runs only after the screen before it is ready.
        /// </summary>
        private void OpenGuideCharDetail(Action onDone)
        {
            OpenGuideCharList(() =>
            {
                LobbyEvent.Trigger(LobbyEventType.HideLobbyBottom);
                StudentSkillEvent.Trigger(StudentSkillEventType.Open, GuideCharacterID);
                onDone?.Invoke();
            });
        }
        private void OpenGuideSkillInfo(int skillID, Action onDone)
        {
            OpenGuideCharDetail(() =>
            {
                SelectGuideSkill(skillID);
                onDone?.Invoke();
            });
        }
        private void RestoreGuideCharList()
        {
            RestoreCharSectionBase();
            OpenGuideCharList(() =>
            {
                SetTipFramePosY(TipFrameClosedPosY);
                if (_tipBtnList != null) _tipBtnList.SetActive(true);
                GuideNodeUtility.SetTip(_tip6, _tipFrame6, true);
                TrackCharacterListTip();
                SetContent(Guide8282Key);
                PlayTipFrameEnterBounce();
            });
        }
        private void RestoreGuideCharDetail(int key, GameObject skillTip, GameObject skillTipFrame,
            bool btnTouch, RestoreStep step)
        {
            RestoreCharSectionBase();
            OpenGuideCharDetail(() =>
            {
                // For example, 8286 uses +300; 8283, which has a skill tip, uses -1030; 8289,
                // which has none, uses -300; any other key uses 0.
                SetTipFramePosY(key == Guide8286Key ? TipFrame8286PosY
                    : (skillTip != null || skillTipFrame != null ? TipFrame8283PosY
                    : (key == Guide8289Key ? TipFrame8289PosY : 0f)));
                if (skillTip != null || skillTipFrame != null)
                {
                    if (_tipBtnList != null) _tipBtnList.SetActive(true);
                    OpenSkillTip(skillTip, skillTipFrame);
                    AlignStudentSkillTips();
                }
                if (btnTouch && _btnTouch != null) _btnTouch.SetActive(true);
                ApplyRestoreStep(step);
                SetContent(key);
                SetGuideCharDetailTip(key);
                PlayTipFrameEnterBounce();
            });
        }
        private void RestoreGuideSkillInfo(int key, bool tip8, bool btnTouch, RestoreStep step,
            int skillID, int upgradedDoneKey = 0, RestoreStep upgradedDoneStep = RestoreStep.None)
        {
            RestoreCharSectionBase();
            OpenGuideSkillInfo(skillID, () =>
            {
                // A restored upgrade step whose skill is already at level 2 or more shows the done
                // text instead. For example, a saved 8287 with the frost skill upgraded shows 8288
                // with the touch and the 8288 mode.
                bool showUpgradedDone = tip8 && upgradedDoneKey != 0 && IsGuideSkillUpgraded(skillID);
                bool showTip8 = tip8 && !showUpgradedDone;
                bool showBtnTouch = btnTouch || showUpgradedDone;
                RestoreStep displayStep = showUpgradedDone ? upgradedDoneStep : step;
                int displayKey = showUpgradedDone ? upgradedDoneKey : key;

                SetTipFramePosY(TipFrame8289PosY);
                if (showTip8)
                {
                    if (_tipBtnList != null) _tipBtnList.SetActive(true);
                    GuideNodeUtility.SetTip(_tip8, _tipFrame8, true);
                    AlignStudentSkillTips();
                }
                if (showBtnTouch && _btnTouch != null) _btnTouch.SetActive(true);
                ApplyRestoreStep(displayStep);
                SetContent(displayKey);
                PlayTipFrameEnterBounce();
            });
        }
        /// <summary>
        /// Bumping the guard first invalidates every pending delay and guarded callback.
        /// `_hideKeepProgress`, `_mapBannerOnly` and `_waiting8339Show` are not reset here.
        /// </summary>
        private void ResetGuideModeFlags()
        {
            _asyncGuardVersion++;
            _hidingForBattle = false;
            _inBattleWindow = false;
            _waitingSkillUpgrade = false;
            _waitingCharLevelUpFinish = false;
            _step8285Mode = false;
            _step8289Mode = false;
            _step8288Mode = false;
            _tip9BattlePending = false;
            _waitingTiroClaimClose = false;
            _pendingGrindGateShow = false;
            _pendingFirstWinEndShow = false;
            _secondWinIntroMode = false;
            _awardShowing = false;
            _waitingPassClaimClose = false;
            _waitingGachaResult = false;
            _pausedForGachaBalance = false;
            _waitingGachaPageOpen = false;
            _waitingShopPageOpen = false;
            _mallLibraryTabMode = false;
            _awaitingVictoryWalk = false;
            Singleton<CacheData>.Inst.IsGuideGachaSpin = false;
        }

        private const int GuideTiroSortingOrder = 3000;
        private const int Guide15SceneId = 5;
        private const int GuideSkillID = 100101;
        private const int GuideFrostSkillID = 100103;
        /// <summary>
        /// A guide skill at this level or higher counts as upgraded.
        /// </summary>
        private const int GuideSkillUpgradedLevel = 2;

        /// <summary>
        /// Set to 1 when 8362 is touched. It switches tips, keys and skill between the first and
        /// the frost segment.
        /// </summary>
        private bool IsFrostSegment => Singleton<UserEditorHandler>.Inst.GuideFrostSegment == 1;
        private int CurrentGuideSkillID => IsFrostSegment ? GuideFrostSkillID : GuideSkillID;
        /// <summary>
        /// Uses the first entry with a matching id; false when the skill data or entry is missing.
        /// </summary>
        private bool IsGuideSkillUpgraded(int skillID)
        {
            var skillObj = Singleton<CacheData>.Inst.GetSkillObj(GuideCharacterID);
            if (skillObj?.Datas == null) return false;
            foreach (var info in skillObj.Datas)
                if (info.ID == skillID) return info.Level >= GuideSkillUpgradedLevel;
            return false;
        }

        private const string GuideChapterKey = "S1C01";
        private const int GuideSceneIndex = 0;
        private const int Guide12SceneId = 2;
        private const int Guide13SceneId = 3;
        private const int Guide14SceneId = 4;
        private const int GuideCharacterID = 100001;
        private const int GuideRoomSceneID = 1;

        /// <summary>
        /// One row of the ending table. `Open` chooses a screen to open before the tip. `ScoreGate`
        /// 0 means no gate. `SortingOrder` 0 means the default. `TipFramePosY` defaults to -300.
        /// </summary>
        private struct GuideStep
        {
            public readonly int Key;
            public readonly GuideStepOpen Open;
            public readonly int ScoreGate;
            public readonly GuideStepTip Tip;
            public readonly int SortingOrder;
            public readonly bool HideBg;
            public readonly float TipFramePosY;
            public readonly int TipDelayMs;
            public readonly bool PortraitRight;

            public GuideStep(int key, GuideStepOpen open = GuideStepOpen.None,
                int scoreGate = 0, GuideStepTip tip = GuideStepTip.None, int sortingOrder = 0,
                bool hideBg = false, float tipFramePosY = TipFrame8289PosY, int tipDelayMs = 0,
                bool portraitRight = false)
            {
                Key = key;
                Open = open;
                ScoreGate = scoreGate;
                Tip = tip;
                SortingOrder = sortingOrder;
                HideBg = hideBg;
                TipFramePosY = tipFramePosY;
                TipDelayMs = tipDelayMs;
                PortraitRight = portraitRight;
            }
        }
        /// <summary>
        /// Records a node's authored anchors, pivot and position. Mirroring flips them across the
        /// vertical center line. For example, anchors 0 to 0.2 with pivot 0 and x 40 become anchors
        /// 0.8 to 1 with pivot 1 and x -40.
        /// </summary>
        private readonly struct PortraitSideNode
        {
            private readonly RectTransform _rect;
            private readonly Vector2 _anchorMin;
            private readonly Vector2 _anchorMax;
            private readonly Vector2 _pivot;
            private readonly Vector2 _anchoredPosition;

            public PortraitSideNode(RectTransform rect)
            {
                _rect = rect;
                _anchorMin = rect.anchorMin;
                _anchorMax = rect.anchorMax;
                _pivot = rect.pivot;
                _anchoredPosition = rect.anchoredPosition;
            }

            public void Apply(bool mirrored)
            {
                // A destroyed node is skipped.
                if (_rect == null) return;
                if (!mirrored)
                {
                    _rect.anchorMin = _anchorMin;
                    _rect.anchorMax = _anchorMax;
                    _rect.pivot = _pivot;
                    _rect.anchoredPosition = _anchoredPosition;
                    return;
                }
                _rect.anchorMin = new Vector2(1f - _anchorMax.x, _anchorMin.y);
                _rect.anchorMax = new Vector2(1f - _anchorMin.x, _anchorMax.y);
                _rect.pivot = new Vector2(1f - _pivot.x, _pivot.y);
                _rect.anchoredPosition = new Vector2(-_anchoredPosition.x, _anchoredPosition.y);
            }
        }
        /// <summary>
        /// `GuideStepOpen` picks the screen `ShowEndingStep` opens before showing a row's tip.
        /// </summary>
        private enum GuideStepOpen { None, AccountUpLv, TiroFrame, Lobby, BattlePass }
        /// <summary>
        /// Each value maps to one tip node in `GetStepTipNodes`, and to a tracking target in
        /// `TrackStepTipTarget`.
        /// </summary>
        private enum GuideStepTip { None, CampusEntry, TiroEntry, ClaimAll, GachaEntry, PassEntry, PassClaimAll, GachaSpin }
        /// <summary>
        /// Which touch mode a restored step turns on.
        /// </summary>
        private enum RestoreStep { None, Step8285, Step8289, Step8288 }

        private const float MapLevelFrameOffsetY = 30f;
        private const float Tip23LiftY = 41f;
        private static readonly Vector2 LibraryTabFitPadding = new Vector2(6f, 24f);
        private const float MallEntryTipShiftX = -16f;
        private const float MallEntryTipWidthScale = 0.88f;
        private const float LibraryTabFrameLiftY = 6f;
        private const int GuideResultHintKey = 8335;
        private const int Guide8336Key = 8336;
        private const int Guide8337Key = 8337;
        private const int Guide8281Key = 8281;
        private const int Guide8282Key = 8282;
        private const int Guide8283Key = 8283;
        private const int Guide8284Key = 8284;
        private const int Guide8285Key = 8285;
        private const int Guide8289Key = 8289;
        private const int Guide8286Key = 8286;
        private const int Guide8287Key = 8287;
        private const int Guide8288Key = 8288;
        private const int Guide8338Key = 8338;
        private const int Guide8339Key = 8339;
        private const int Guide8277Key = 8277;
        private const int Guide8331Key = 8331;
        private const int Guide8345Key = 8345;
        private const int Guide8357Key = 8357;
        private const int Guide8358Key = 8358;
        private const int Guide8359Key = 8359;
        private const int Guide8360Key = 8360;
        private const int Guide8361Key = 8361;
        private const int Guide8342Key = 8342;
        private const int Guide8344Key = 8344;
        private const int Guide8298Key = 8298;
        /// <summary>
        /// Row order is step order: `AdvanceEndingStep` always goes to the next row, and touching
        /// past the last row 8368 finishes the guide. Inserting or moving a row changes what every
        /// earlier click leads to.
        /// </summary>
        private static readonly GuideStep[] EndingSteps =
        {
            new GuideStep(Guide8345Key, tipDelayMs: 0),
            new GuideStep(Guide8357Key, GuideStepOpen.None, 0, GuideStepTip.CampusEntry,
                tipDelayMs: 0),
            new GuideStep(Guide8358Key, GuideStepOpen.AccountUpLv, tipFramePosY: -750f),
            new GuideStep(Guide8359Key, GuideStepOpen.None, GuideScoreGateTiro, GuideStepTip.TiroEntry,
                tipDelayMs: 0),
            new GuideStep(Guide8360Key, GuideStepOpen.TiroFrame, 0, GuideStepTip.ClaimAll,
                GuideTiroSortingOrder),
            new GuideStep(Guide8361Key, GuideStepOpen.TiroFrame, 0, GuideStepTip.None,
                GuideTiroSortingOrder),
            new GuideStep(Guide8342Key, GuideStepOpen.None, GuideScoreGateGacha, GuideStepTip.GachaEntry,
                tipDelayMs: 0),
            new GuideStep(Guide8344Key, GuideStepOpen.None, 0, GuideStepTip.GachaSpin),
            // 直式旁白：角色標籤靠右、說話角色圖示鏡像
            new GuideStep(Guide8298Key, GuideStepOpen.None, 0, GuideStepTip.None, 0, true, -750f, 0, true),
            new GuideStep(Guide8362Key, GuideStepOpen.Lobby),
            new GuideStep(Guide8364Key, tipDelayMs: 0),
            new GuideStep(Guide8371Key, GuideStepOpen.None, GuideScoreGatePass, tipDelayMs: 0),
            new GuideStep(Guide8372Key, GuideStepOpen.None, 0, GuideStepTip.PassEntry, tipDelayMs: 500),
            new GuideStep(Guide8365Key, GuideStepOpen.BattlePass),
            new GuideStep(Guide8293Key, GuideStepOpen.None, 0, GuideStepTip.PassClaimAll),
            new GuideStep(Guide8368Key),
        };

        private bool IsGuideCanvasVisible()
        {
            // Visibility is read from the base CanvasGroup's alpha, not from the object's active
            // state.
            return CanvasGroup != null && CanvasGroup.alpha > 0f;
        }

        /// <summary>
        /// Called when a match starts. The canvas hides keeping progress if only a banner or grind
        /// tip was shown, or for battle if the guide was running.
        /// </summary>
        public void HideForMatch()
        {
            _inBattleWindow = true;
            if (!IsGuideCanvasVisible()) return;
            GuideNodeUtility.SetTip(_tip9, _tipFrame9, false);
            if (Singleton<CacheData>.Inst.IsGuideRunning)
                _hidingForBattle = true;
            else
                _hideKeepProgress = true;
            HideCanvas();
        }

        /// <summary>
        /// Shows only the battle tip, with no blocker, background or dialogue. `IsGuideRunning` is
        /// cleared so a later hide or skip does not count as finishing. The step key is persisted.
        /// </summary>
        private void ShowGrindStep(int key)
        {
            ShowCanvas();
            Singleton<CacheData>.Inst.IsGuideRunning = false;
            if (_block != null) _block.SetActive(false);
            if (_imgBg != null) _imgBg.SetActive(false);
            SetTipObjVisible(false);
            if (_tipBtnList != null) _tipBtnList.SetActive(true);
            CloseStepTips();
            GuideNodeUtility.SetTip(_tip9, _tipFrame9, true);
            TrackBattleTip();
            RestoreFrameSpineLoop(_tipFrame9);
            if (_btnTouch != null) _btnTouch.SetActive(false);
            _contentKey = key;
            RefreshContent(persist: true);
        }
        private void CloseGuideOverlays()
        {
            // Closes the account level and Tiro screens if the player is on them, so a gated step
            // starts from the lobby.
            if (Singleton<CacheData>.Inst.GetNowPosition() == NowPosition.AccountUpLv)
                BackEvent.Trigger(BackEventType.CloseAccountUpLv);
            if (Singleton<CacheData>.Inst.GetNowPosition() == NowPosition.Tiro)
                TiroEvent.Trigger(TiroEventType.HideCanvas);
        }
        /// <summary>
        /// Gated rows close overlays first and show the grind tip while the score is below the
        /// gate. For example, 8371 (gate 50) at score 30 gives the grind tip. Other rows open their
        /// screen and then their tip.
        /// </summary>
        private void ShowEndingStep(int index)
        {
            GuideStep step = EndingSteps[index];
            if (step.ScoreGate > 0)
            {
                CloseGuideOverlays();
                if (GetGuideMaxScore() < step.ScoreGate)
                {
                    ShowGrindStep(step.Key);
                    return;
                }
            }
            switch (step.Open)
            {
                case GuideStepOpen.AccountUpLv:
                    OpenAccountUpLvThen(step.Key);
                    break;
                case GuideStepOpen.TiroFrame:
                    OpenTiroFrameThen(step.Key);
                    break;
                case GuideStepOpen.Lobby:
                    OpenLobbyThen(step.Key);
                    break;
                case GuideStepOpen.BattlePass:
                    OpenBattlePassThen(step.Key);
                    break;
                default:
                    ShowEndingTip(step.Key);
                    break;
            }
        }
        private void CloseStepTips()
        {
            // Tip 9 is left alone; callers close the battle tip themselves.
            GuideNodeUtility.SetTip(_tip10, _tipFrame10, false);
            GuideNodeUtility.SetTip(_tip11, _tipFrame11, false);
            GuideNodeUtility.SetTip(_tip12, _tipFrame12, false);
            GuideNodeUtility.SetTip(_tip13, _tipFrame13, false);
            GuideNodeUtility.SetTip(_tip14, _tipFrame14, false);
            GuideNodeUtility.SetTip(_tip15, _tipFrame15, false);
            GuideNodeUtility.SetTip(_tip16, _tipFrame16, false);
            GuideNodeUtility.SetTip(_tip17, _tipFrame17, false);
            GuideNodeUtility.SetTip(_tip23, _tipFrame23, false);
        }
        private void CloseAllTips()
        {
            // Bumping the version stops every per-frame tracking loop before the tips are hidden.
            _mapTipTrackVersion++;
            GuideNodeUtility.SetTip(_tip1, _tipFrame1, false);
            GuideNodeUtility.SetTip(_tip2, _tipFrame2, false);
            if (_tipFrame3 != null) _tipFrame3.SetActive(false);
            if (_tipFrame4 != null) _tipFrame4.SetActive(false);
            GuideNodeUtility.SetTip(_tip5, _tipFrame5, false);
            GuideNodeUtility.SetTip(_tip6, _tipFrame6, false);
            GuideNodeUtility.SetTip(_tip7, _tipFrame7, false);
            GuideNodeUtility.SetTip(_tip8, _tipFrame8, false);
            GuideNodeUtility.SetTip(_tip9, _tipFrame9, false);
            CloseStepTips();
            GuideNodeUtility.SetTip(_tip18, _tipFrame18, false);
            GuideNodeUtility.SetTip(_tip19, _tipFrame19, false);
            GuideNodeUtility.SetTip(_tip20, _tipFrame20, false);
            GuideNodeUtility.SetTip(_tip21, _tipFrame21, false);
            if (_tipFrame22 != null) _tipFrame22.SetActive(false);
        }
        /// <summary>
        /// `None`, and any value not listed, gives two nulls, which makes the row a dialogue-only
        /// step.
        /// </summary>
        private void GetStepTipNodes(GuideStepTip tip, out GameObject tipObj, out GameObject tipFrame)
        {
            switch (tip)
            {
                case GuideStepTip.CampusEntry:
                    tipObj = _tip10;
                    tipFrame = _tipFrame10;
                    return;
                case GuideStepTip.TiroEntry:
                    tipObj = _tip11;
                    tipFrame = _tipFrame11;
                    return;
                case GuideStepTip.ClaimAll:
                    tipObj = _tip12;
                    tipFrame = _tipFrame12;
                    return;
                case GuideStepTip.GachaEntry:
                    tipObj = _tip13;
                    tipFrame = _tipFrame13;
                    return;
                case GuideStepTip.PassEntry:
                    tipObj = _tip16;
                    tipFrame = _tipFrame16;
                    return;
                case GuideStepTip.PassClaimAll:
                    tipObj = _tip17;
                    tipFrame = _tipFrame17;
                    return;
                case GuideStepTip.GachaSpin:
                    tipObj = _tip14;
                    tipFrame = _tipFrame14;
                    return;
                default:
                    tipObj = null;
                    tipFrame = null;
                    return;
            }
        }
        /// <summary>
        /// Shows an ending row's dialogue and its tip. The tip is delayed when the row has a delay
        /// or its lobby entry is not shown yet; the dialogue then stays collapsed under a new owner
        /// until the tip appears.
        /// </summary>
        private void ShowEndingTip(int key)
        {
            if (!TryGetEndingStepIndex(key, out int index)) return;
            ShowCanvas();
            GuideStep step = EndingSteps[index];
            GetStepTipNodes(step.Tip, out GameObject newTip, out GameObject newFrame);
            bool hasNewTip = newTip != null || newFrame != null;
            if (_block != null) _block.SetActive(true);
            if (_imgBg != null) _imgBg.SetActive(!step.HideBg);
            SetTipObjVisible(true);
            GuideNodeUtility.SetTip(_tip9, _tipFrame9, false);
            CloseStepTips();
            bool hasTipDelay = hasNewTip && (step.TipDelayMs > 0 || !IsStepTipTargetReady(step.Tip));
            // The tip list appears only when there is a tip node and no delay; the delayed routine
            // shows it later.
            if (_tipBtnList != null) _tipBtnList.SetActive(newTip != null && !hasTipDelay);
            if (hasNewTip)
            {
                if (hasTipDelay)
                {
                    // 新 tip 綁的目標尚未就緒時先藏起對話框，等 tip 顯示再彈出。
                    _tipBounceDeferredToTip = true;
                    HideTipFrameForTransition();
                    _ = OpenStepTipDelayed(newTip, newFrame, key, step.TipDelayMs, step.Tip,
                        ++_tipDeferOwner);
                }
                else
                {
                    GuideNodeUtility.SetTip(newTip, newFrame, true);
                    RestoreFrameSpineLoop(newFrame);
                    TrackStepTipTarget(step.Tip);
                }
            }
            // 8358 also shows tip 23 on the score node matching the Tiro gate, raised by 41.
            if (key == Guide8358Key)
            {
                if (_tipBtnList != null) _tipBtnList.SetActive(true);
                GuideNodeUtility.SetTip(_tip23, _tipFrame23, true);
                RestoreFrameSpineLoop(_tipFrame23);
                TrackTipTarget(_tip23, _tip23Btn, _tipFrame23Ani, GetAccountScore20Rect, Tip23LiftY);
            }
            if (key == Guide8342Key)
            {
                _mallLibraryTabMode = false;
                TrackMallEntryTip();
            }
            // The gacha entry tip has no delay, so its dialogue is deferred until the mall or
            // gacha unlock show has finished.
            if (key == Guide8342Key && !hasTipDelay)
            {
                _tipBounceDeferredToTip = true;
                HideTipFrameForTransition();
                _ = PlayBounceAfterMallUnlockAsync(key, ++_tipDeferOwner);
            }
            // The touch button appears only on dialogue-only rows; rows with a tip move on through
            // the tip.
            if (_btnTouch != null) _btnTouch.SetActive(!hasNewTip);
            // The key is set after the deferral starts. The async routines only check it after
            // awaiting, by which time it holds this key.
            _contentKey = key;
            SetTipFramePosY(step.TipFramePosY);
            RefreshContent(persist: true);
            if (key == Guide8357Key || key == Guide8359Key || key == Guide8342Key || key == Guide8371Key)
                Singleton<ClientSend>.Inst.SystemCondition();
            if (key == Guide8362Key)
                Singleton<ClientSend>.Inst.GetCharacterSkill(new List<int> { GuideCharacterID }, "GuideFrost");
        }
        private static bool IsStepTipTargetReady(GuideStepTip tip)
        {
            // Without a lobby, every target counts as ready, so tips never wait forever.
            var lobby = MonoSingleton<Lobby.LobbyServiceLocator>.Inst.GetService<Lobby.CanvasLobby>();
            if (lobby == null) return true;
            switch (tip)
            {
                case GuideStepTip.CampusEntry:
                    return lobby.IsAccountUpLvEntryShown();
                case GuideStepTip.TiroEntry:
                    return lobby.IsTiroEntryShown();
                default:
                    return true;
            }
        }
        private static bool IsEntryConditionDriven(GuideStepTip tip)
        {
            return tip == GuideStepTip.CampusEntry || tip == GuideStepTip.TiroEntry;
        }
        private static bool IsUnlockShowRunning()
        {
            var lobby = MonoSingleton<Lobby.LobbyServiceLocator>.Inst.GetService<Lobby.CanvasLobby>();
            return lobby != null && lobby.IsUnlockSequenceRunning();
        }
        /// <summary>
        /// Polls each frame until the tip's lobby entry appears or 5 s pass. Once, after 1.5 s and
        /// when no unlock show is running, it sends the condition request again and restarts the 5
        /// s window. For example, an entry that never appears gives up at about 6.5 s and shows the
        /// tip anyway.
        /// </summary>
        private async UniTaskVoid OpenStepTipDelayed(GameObject tip, GameObject tipFrame, int key,
            int delayMs, GuideStepTip stepTip, int owner)
        {
            int guard = _asyncGuardVersion;
            float startTime = Time.realtimeSinceStartup;
            float deadline = startTime + 5f;
            bool conditionResent = false;
            while (!IsStepTipTargetReady(stepTip) && Time.realtimeSinceStartup < deadline)
            {
                // 入口遲遲未出現時補發一次條件查詢，並重新計時
                if (!conditionResent && IsEntryConditionDriven(stepTip)
                    && Time.realtimeSinceStartup - startTime >= EntryConditionResendSec
                    && !IsUnlockShowRunning())
                {
                    conditionResent = true;
                    Singleton<ClientSend>.Inst.SystemCondition();
                    deadline = Time.realtimeSinceStartup + 5f;
                }
                await UniTask.Yield(PlayerLoopTiming.Update, this.GetCancellationTokenOnDestroy());
            }

            if (delayMs > 0)
                await UniTask.Delay(delayMs, cancellationToken: this.GetCancellationTokenOnDestroy());
            // A reset, a changed key or a hidden canvas cancels the tip. The frame is restored
            // only if this routine still owns the deferral.
            if (guard != _asyncGuardVersion)
            {
                ReleaseDeferredTipFrame(owner);
                return;
            }
            if (_contentKey != key) { ReleaseDeferredTipFrame(owner); return; }
            if (!IsGuideCanvasVisible()) { ReleaseDeferredTipFrame(owner); return; }
            // Superseded by a newer deferral: that one owns the frame, so nothing is touched.
            if (owner != _tipDeferOwner) return;
            if (_tipBtnList != null) _tipBtnList.SetActive(true);
            GuideNodeUtility.SetTip(tip, tipFrame, true);
            RestoreFrameSpineLoop(tipFrame);
            TrackStepTipTarget(stepTip);
            _tipBounceDeferredToTip = false;
            // Bounces in at once, since the wait has already happened.
            PlayTipFrameEnterBounce(0f);
        }
        /// <summary>
        /// Waits up to 5 s for the unlock show, then 0.2 s more, then realigns tip 13 on the mall
        /// entry and bounces the dialogue in. The same guard, key, visibility and owner checks
        /// apply.
        /// </summary>
        private async UniTaskVoid PlayBounceAfterMallUnlockAsync(int key, int owner)
        {
            int guard = _asyncGuardVersion;
            float deadline = Time.realtimeSinceStartup + 5f;
            while (!IsMallUnlockShowFinished() && Time.realtimeSinceStartup < deadline)
                await UniTask.Yield(PlayerLoopTiming.Update, this.GetCancellationTokenOnDestroy());

            // 解鎖秀落幕後再讓商城提示按鈕轉完開場
            await UniTask.Delay(TimeSpan.FromSeconds(MallUnlockBounceDelaySec),
                cancellationToken: this.GetCancellationTokenOnDestroy());
            if (guard != _asyncGuardVersion)
            {
                ReleaseDeferredTipFrame(owner);
                return;
            }
            if (_contentKey != key) { ReleaseDeferredTipFrame(owner); return; }
            if (!IsGuideCanvasVisible()) { ReleaseDeferredTipFrame(owner); return; }
            if (owner != _tipDeferOwner) return;
            // 圖書館 tab 模式下不能把框改回商城入口
            if (!_mallLibraryTabMode) AlignTip13ToMallEntry();
            _tipBounceDeferredToTip = false;
            PlayTipFrameEnterBounce(0f);
        }
        private static bool IsMallUnlockShowFinished()
        {
            var lobby = MonoSingleton<Lobby.LobbyServiceLocator>.Inst.GetService<Lobby.CanvasLobby>();
            if (lobby == null) return true;
            // Which show is checked depends on whether the mall store tab is unlocked. Without a
            // lobby it counts as finished.
            return MallRoom.IsUnlocked(MallTab.Store) ? lobby.IsMallUnlockShowFinished() : lobby.IsGachaUnlockShowFinished();
        }
        private static RectTransform GetMallEntryRect()
        {
            var lobby = MonoSingleton<Lobby.LobbyServiceLocator>.Inst.GetService<Lobby.CanvasLobby>();
            return lobby != null ? lobby.GetMallEntryRect() : null;
        }

        // ===== 配置期 tip 對齊目標節點 =====
        // 按鈕本體與動畫框都在目標節點所屬 Canvas 內移動，位置用 RectTransform 座標轉換得到
        private Canvas _canvas;
        /// <summary>
        /// Switches tip 13 to Tip 8's rectangular frame style and stretches it to cover the library
        /// tab with padding. The animated frame goes at Tip 8's cached offset, lifted by 6. Nothing
        /// else changes if the button cannot be moved.
        /// </summary>
        private void AlignTip13ToLibraryTab(RectTransform target)
        {
            if (target == null) return;
            SetTip13FrameStyle(rectFrame: true);
            if (_tip13Btn == null || !MoveNodeOnto(_tip13Btn, target)) return;
            FitTipSizeTo(_tip13Btn, _tip8BtnBaseSize, _tipFrame13Spine, _tipFrame8SpineBaseScale,
                target, LibraryTabFitPadding);
            if (_tipFrame13Ani != null)
                _tipFrame13Ani.anchoredPosition =
                    _tip13Btn.anchoredPosition + GetTipFrameOffset(_tipFrame8Ani)
                    + new Vector2(0f, LibraryTabFrameLiftY);
        }
        // 圖書館 tip 借用 Tip8 的矩形框 Spine；回到抽卡 tip 再切回原本樣式
        private void SetTip13FrameStyle(bool rectFrame)
        {
            // The spine's rotation and position are copied from Tip 8 only when Tip 8's spine
            // exists; otherwise tip 13's own values are put back.
            if (_tipFrame13Spine == null) return;
            bool useRectFrame = rectFrame && _tipFrame8Spine != null;
            GuideNodeUtility.SetLocalRotationIfChanged(_tipFrame13Spine,
                useRectFrame ? _tipFrame8Spine.localRotation : _tipFrame13SpineBaseRotation);
            GuideNodeUtility.SetLocalPositionIfChanged(_tipFrame13Spine,
                useRectFrame ? _tipFrame8Spine.localPosition : _tipFrame13SpineBasePosition);
            if (_tipFrame13Graphic == null) return;
            var frameSpine = _tipFrame8Spine != null ? _tipFrame8Spine.GetComponent<SkeletonGraphic>() : null;
            string targetAnimation = rectFrame && frameSpine != null
                ? frameSpine.startingAnimation
                : _tipFrame13BaseAnimation;
            // The same animation is not set again, so the loop does not restart every frame of
            // tracking.
            if (string.IsNullOrEmpty(targetAnimation) || _tipFrame13Graphic.startingAnimation == targetAnimation) return;
            _tipFrame13Graphic.startingAnimation = targetAnimation;
            if (_tipFrame13Graphic.isActiveAndEnabled && _tipFrame13Graphic.AnimationState != null)
                _tipFrame13Graphic.AnimationState.SetAnimation(0, targetAnimation, _tipFrame13Graphic.startingLoop);
        }
        /// <summary>
        /// Scales width only. For example, a base width of 200 at ratio 0.88 becomes 176, and the
        /// spine's x scale shrinks by the same ratio.
        /// </summary>
        private void SetTip13WidthScale(float ratio)
        {
            GuideNodeUtility.SetSizeDeltaIfChanged(_tip13Btn, new Vector2(_tip13BtnBaseSize.x * ratio, _tip13BtnBaseSize.y));
            GuideNodeUtility.SetLocalScaleIfChanged(_tipFrame13Spine, new Vector3(_tipFrame13SpineBaseScale.x * ratio,
                _tipFrame13SpineBaseScale.y, _tipFrame13SpineBaseScale.z));
        }

        /// <summary>
        /// Puts back tip 13's own frame style, narrows it, and shifts it 16 to the left onto the
        /// mall entry.
        /// </summary>
        private void AlignTip13ToMallEntry()
        {
            var mallRect = GetMallEntryRect();
            if (mallRect == null) return;
            SetTip13FrameStyle(rectFrame: false);
            SetTip13WidthScale(MallEntryTipWidthScale);
            var shift = new Vector2(MallEntryTipShiftX, 0f);
            MoveNodeOnto(_tip13Btn, mallRect, shift);
            MoveNodeOnto(_tipFrame13Ani, mallRect, shift + GetTipFrameOffset(_tipFrame13Ani));
        }
        /// <summary>
        /// A null target leaves the tip where it is. The frame is placed at its cached offset from
        /// the button.
        /// </summary>
        private void AlignTipTo(RectTransform tipBtn, RectTransform frameAni, RectTransform target)
        {
            if (target == null) return;
            MoveNodeOnto(tipBtn, target);
            MoveNodeOnto(frameAni, target, GetTipFrameOffset(frameAni));
        }
        // 把引導 tip 灰底撐到剛好包住目標節點
        private void FitTip8SizeTo(RectTransform target)
        {
            // Stretches Tip 8's highlight to the level-up button with 24 units of padding on each
            // axis.
            FitTipSizeTo(_tip8Btn, _tip8BtnBaseSize, _tipFrame8Spine, _tipFrame8SpineBaseScale,
                target, Tip8FitPadding);
        }
        private void FitTipSizeTo(RectTransform tipBtn, Vector2 btnBaseSize, Transform spine,
            Vector3 spineBaseScale, RectTransform target, Vector2 padding)
        {
            GuideNodeUtility.FitTipSizeTo(tipBtn, btnBaseSize, spine, spineBaseScale, target, padding, _canvas);
        }
        /// <summary>
        /// Offsets are keyed by frame node. A frame that was never cached reads as zero offset.
        /// </summary>
        private readonly Dictionary<RectTransform, Vector2> _tipFrameOffsets =
            new Dictionary<RectTransform, Vector2>();
        private void CacheTipFrameOffset(RectTransform tipBtn, RectTransform frameAni)
        {
            if (tipBtn == null || frameAni == null) return;
            // For example, a frame at (10,60) and its button at (0,20) give (10,40). That offset
            // is reapplied on top of the target's position.
            _tipFrameOffsets[frameAni] = frameAni.anchoredPosition - tipBtn.anchoredPosition;
        }
        private Vector2 GetTipFrameOffset(RectTransform frameAni)
        {
            return frameAni != null && _tipFrameOffsets.TryGetValue(frameAni, out var offset)
                ? offset
                : Vector2.zero;
        }
        /// <summary>
        /// Aligns now and again after this frame's late update, in case the lobby layout moves
        /// within the frame.
        /// </summary>
        private void AlignLobbyEntryTips()
        {
            AlignLobbyEntryTipsNow();
            AlignLobbyEntryTipsNextFrame().Forget();
        }
        private async UniTaskVoid AlignLobbyEntryTipsNextFrame()
        {
            await UniTask.Yield(PlayerLoopTiming.PostLateUpdate);
            // Unity's destroyed-object check; the object can be gone after the yield.
            if (this == null) return;
            AlignLobbyEntryTipsNow();
        }
        private void AlignLobbyEntryTipsNow()
        {
            var lobby = MonoSingleton<Lobby.LobbyServiceLocator>.Inst.GetService<Lobby.CanvasLobby>();
            if (lobby == null) return;
            AlignTipTo(_tip1Btn, _tipFrame1Ani, lobby.GetMainStoryEntryRect());
            AlignTipTo(_tip5Btn, _tipFrame5Ani, lobby.GetCharacterEntryRect());
        }
        /// <summary>
        /// Every new tracking loop takes the next version, so only the most recent loop keeps
        /// running. Starting to track one tip stops tracking of any other.
        /// </summary>
        private int _mapTipTrackVersion;
        private void TrackMapLevelNode(GameObject owner, int sceneId, RectTransform tipBtn, RectTransform frameAni)
        {
            // The map-level tip sits 30 units above the level node.
            TrackTipTarget(owner, tipBtn, frameAni,
                () => GetMapLevelRect(sceneId), MapLevelFrameOffsetY);
        }
        private static RectTransform GetMapLevelRect(int sceneId)
        {
            return MonoSingleton<Lobby.LobbyServiceLocator>.Inst
                .TryGetService<Lobby.CanvasMainStoryMap>(out var map)
                ? map.GetLevelNodeRect(GuideChapterKey, sceneId)
                : null;
        }
        /// <summary>各步驟 tip 每幀跟著目標節點移動；owner 被收起時自行結束。</summary>
        private void TrackStepTipTarget(GuideStepTip tip)
        {
            // `GachaEntry` has no case here, because tip 13 is tracked by `TrackMallEntryTip`.
            // `None` tracks nothing.
            switch (tip)
            {
                case GuideStepTip.CampusEntry:
                    TrackTipTarget(_tip10, _tip10Btn, _tipFrame10Ani, () => GetLobby()?.GetAccountUpLvEntryRect(), 0f);
                    break;
                case GuideStepTip.TiroEntry:
                    TrackTipTarget(_tip11, _tip11Btn, _tipFrame11Ani, () => GetLobby()?.GetTiroEntryRect(), 0f);
                    break;
                case GuideStepTip.ClaimAll:
                    TrackTipTarget(_tip12, _tip12Btn, _tipFrame12Ani, GetTiroClaimAllRect, 0f);
                    break;
                case GuideStepTip.GachaSpin:
                    TrackTipTarget(_tip14, _tip14Btn, _tipFrame14Ani, GetGacha1ButtonRect, 0f);
                    break;
                case GuideStepTip.PassEntry:
                    TrackTipTarget(_tip16, _tip16Btn, _tipFrame16Ani, () => GetLobby()?.GetBattlePassEntryRect(), 0f);
                    break;
                case GuideStepTip.PassClaimAll:
                    TrackTipTarget(_tip17, _tip17Btn, _tipFrame17Ani, GetPassGetAllRewardRect, 0f,
                        fitSize: target => FitTipSizeTo(_tip17Btn, _tip17BtnBaseSize, _tipFrame17Spine,
                            _tipFrame17SpineBaseScale, target, PassClaimAllFitPadding));
                    break;
            }
        }
        private static readonly Vector2 PassClaimAllFitPadding = new Vector2(24f, 24f);
        private static readonly Vector2 MapBannerFrameAniOffset = new Vector2(-5f, 11f);
        private static readonly Vector2 Tip8FitPadding = new Vector2(24f, 24f);

        /// <summary>
        /// Starts a loop that keeps tip 13 on the mall entry each frame. It stops once tip 13
        /// hides, library-tab mode begins, or a newer loop starts.
        /// </summary>
        private void TrackMallEntryTip()
        {
            if (_tip13 == null) return;
            TrackMallEntryTipAsync(++_mapTipTrackVersion).Forget();
        }
        private async UniTaskVoid TrackMallEntryTipAsync(int version)
        {
            while (this != null && version == _mapTipTrackVersion && _tip13 != null
                   && _tip13.activeSelf && !_mallLibraryTabMode)
            {
                AlignTip13ToMallEntry();
                await UniTask.Yield(PlayerLoopTiming.PostLateUpdate);
            }
        }
        private void TrackBattleTip()
        {
            TrackTipTarget(_tip9, _tip9Btn, _tipFrame9Ani, () => GetLobby()?.GetStartBattleEntryRect(), 0f);
        }
        private static Lobby.CanvasLobby GetLobby()
        {
            return MonoSingleton<Lobby.LobbyServiceLocator>.Inst.GetService<Lobby.CanvasLobby>();
        }
        private static RectTransform GetTiroClaimAllRect()
        {
            return MonoSingleton<Lobby.LobbyServiceLocator>.Inst.TryGetService<CanvasTiroFrame>(out var tiroFrame)
                ? tiroFrame.GetClaimAllRect()
                : null;
        }
        private static RectTransform GetGacha1ButtonRect()
        {
            return MonoSingleton<Lobby.LobbyServiceLocator>.Inst.TryGetService<CanvasGacha>(out var gacha)
                ? gacha.GetGacha1ButtonRect()
                : null;
        }
        private static RectTransform GetPassGetAllRewardRect()
        {
            return MonoSingleton<Lobby.LobbyServiceLocator>.Inst.TryGetService<Lobby.CanvasBattlePass>(out var battlePass)
                ? battlePass.GetGetAllRewardRect()
                : null;
        }
        /// <summary>
        /// Returns the score node for the Tiro gate value.
        /// </summary>
        private RectTransform GetAccountScore20Rect()
        {
            return MonoSingleton<Lobby.LobbyServiceLocator>.Inst.TryGetService<Lobby.CanvasAccountUpLv>(out var accountUpLv)
                ? accountUpLv.GetScoreNodeRect(GuideScoreGateTiro)
                : null;
        }
        private void TrackCharacterListTip()
        {
            TrackTipTarget(_tip6, _tip6Btn, _tipFrame6Ani, GetGuideCharacterItemRect, 0f);
        }
        private static RectTransform GetGuideCharacterItemRect()
        {
            return MonoSingleton<Lobby.LobbyServiceLocator>.Inst.TryGetService<CanvasCharacterUI>(out var characterUI)
                ? characterUI.GetCharacterItemRect(GuideCharacterID)
                : null;
        }
        /// <summary>
        /// A null owner starts nothing. Otherwise a new loop starts and the previous one stops.
        /// </summary>
        private void TrackTipTarget(GameObject owner, RectTransform tipBtn, RectTransform frameAni,
            Func<RectTransform> getTarget, float offsetY, Action<RectTransform> fitSize = null)
        {
            if (owner == null) return;
            TrackTipTargetAsync(++_mapTipTrackVersion, owner, tipBtn, frameAni, getTarget, offsetY, fitSize).Forget();
        }
        private async UniTaskVoid TrackTipTargetAsync(int version, GameObject owner, RectTransform tipBtn,
            RectTransform frameAni, Func<RectTransform> getTarget, float offsetY, Action<RectTransform> fitSize)
        {
            // The loop ends when the canvas object is destroyed, a newer loop starts, or the owner
            // is no longer active itself.
            while (this != null && version == _mapTipTrackVersion && owner != null && owner.activeSelf)
            {
                var target = getTarget();
                // While the target is missing, the tip stays where it is and the loop keeps
                // checking.
                if (target != null)
                {
                    var offset = new Vector2(0f, offsetY);
                    MoveNodeOnto(tipBtn, target, offset);
                    MoveNodeOnto(frameAni, target, offset + GetTipFrameOffset(frameAni));
                    fitSize?.Invoke(target);
                }
                await UniTask.Yield(PlayerLoopTiming.PostLateUpdate);
            }
        }
        private void AlignStudentSkillTips()
        {
            // The canvas layout is forced up to date first, so the skill screen's rects are
            // current before the first alignment.
            Canvas.ForceUpdateCanvases();
            AlignStudentSkillTipsNow();
            AlignStudentSkillTipsNextFrame().Forget();
        }
        private async UniTaskVoid AlignStudentSkillTipsNextFrame()
        {
            await UniTask.Yield(PlayerLoopTiming.PostLateUpdate);
            if (this == null) return;
            AlignStudentSkillTipsNow();
        }
        private void AlignStudentSkillTipsNow()
        {
            if (!MonoSingleton<Lobby.LobbyServiceLocator>.Inst.TryGetService<CanvasStudentSkill>(out var studentSkill)) return;
            // Both skill cells are aligned in either segment; only the visible tip actually shows.
            var skillCell = studentSkill.GetVisibleSkillCellRect(GuideSkillID);
            var frostSkillCell = studentSkill.GetVisibleSkillCellRect(GuideFrostSkillID);
            var expBar = studentSkill.GetCharacterExpBarRect();
            AlignTipTo(_tip7Btn, _tipFrame7Ani, skillCell);
            AlignTipTo(_tip15Btn, _tipFrame15Ani, frostSkillCell);
            AlignTipTo(_tip20Btn, _tipFrame20Ani, expBar);
            var levelUpButton = studentSkill.GetLevelUpButtonRect();
            AlignTipTo(_tip8Btn, _tipFrame8Ani, levelUpButton);
            FitTip8SizeTo(levelUpButton);
        }
        private bool MoveNodeOnto(RectTransform node, RectTransform target, Vector2 localOffset = default)
        {
            return GuideNodeUtility.MoveNodeOnto(node, target, _canvas, localOffset);
        }
        private void AdvanceEndingStep(int index)
        {
            // For example, row 15 (8368) has no next row, so the guide finishes.
            if (index + 1 < EndingSteps.Length)
            {
                ShowEndingStep(index + 1);
                return;
            }
            FinishGuideWithShrink();
        }
        /// <summary>
        /// Persists the done key before the 0.3 s shrink, so an interruption during the animation
        /// still counts as complete. Clicks stay blocked until the canvas hides.
        /// </summary>
        private void FinishGuideWithShrink()
        {
            Singleton<UserEditorHandler>.Inst.SetGuideStatePoint(GuideDoneKey);
            AnalyticsGuideTracker.LogGuideComplete(skipped: false);
            // An inactive frame cannot animate, so the canvas hides at once.
            if (_tipFrame == null || !_tipFrame.gameObject.activeInHierarchy)
            {
                HideAndRequestMonthlySign();
                return;
            }
            _tipFrameBouncing = true;
            _tipFrame.DOKill();
            _tipFrame.DOScale(Vector3.zero, TipFrameShrinkDuration)
                .SetEase(Ease.InBack)
                .OnComplete(HideAndRequestMonthlySign);
        }
        private void HideAndRequestMonthlySign()
        {
            HideCanvas();
            Lobby.MonthlySignEntry.RequestState();
        }
        /// <summary>
        /// Captures the guard when the callback is created. If a reset has happened by the time it
        /// runs, it does nothing; when asked, it still ends the loading indicator its caller
        /// started.
        /// </summary>
        private Action GuardedOpenCallback(Action onDone, bool endWaitingOnAbort = false)
        {
            int guard = _asyncGuardVersion;
            return () =>
            {
                if (guard != _asyncGuardVersion)
                {
                    if (endWaitingOnAbort) WaitingEvent.Trigger(WaitingEventType.EndWaiting);
                    return;
                }
                onDone?.Invoke();
            };
        }
        /// <summary>
        /// The account level screen is created first; the request and the tip follow only if no
        /// reset came in between.
        /// </summary>
        private void OpenAccountUpLvThen(int key)
        {
            WaitingEvent.Trigger(WaitingEventType.StartWaiting);
            Singleton<LobbyCreate>.Inst.CloneAccountUpLv(GuardedOpenCallback(() =>
            {
                Singleton<ClientSend>.Inst.AccountUpLv("key");
                ShowEndingTip(key);
                PlayTipFrameEnterBounce();
            }, endWaitingOnAbort: true));
        }
        private void OpenTiroFrameThen(int key)
        {
            Singleton<LobbyCreate>.Inst.CloneTiroFrame(GuardedOpenCallback(() =>
            {
                TiroEvent.Trigger(TiroEventType.ShowCanvas);
                ShowEndingTip(key);
                PlayTipFrameEnterBounce();
            }));
        }
        private void OpenLobbyThen(int key)
        {
            // Clears the guide-spin marker set by the gacha tip before returning to the lobby at
            // 8362.
            Singleton<CacheData>.Inst.IsGuideGachaSpin = false;
            LobbyEvent.Trigger(LobbyEventType.ShowLobbyBottom);
            LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Lobby);
            ShowEndingTip(key);
            PlayTipFrameEnterBounce();
        }
        /// <summary>
        /// Creates the pass and its two extra screens one after another, each guarded. The info
        /// request and tip come after all three exist.
        /// </summary>
        private void OpenBattlePassThen(int key)
        {
            WaitingEvent.Trigger(WaitingEventType.StartWaiting);
            Singleton<LobbyCreate>.Inst.CloneBattlePass(GuardedOpenCallback(() =>
            {
                Singleton<LobbyCreate>.Inst.ClonePassInstructions(GuardedOpenCallback(() =>
                {
                    Singleton<LobbyCreate>.Inst.CloneAdvancedRewardsManage(GuardedOpenCallback(() =>
                    {
                        Singleton<ClientSend>.Inst.PassticketInfo("");
                        ShowEndingTip(key);
                        PlayTipFrameEnterBounce();
                    }, endWaitingOnAbort: true));
                }, endWaitingOnAbort: true));
            }, endWaitingOnAbort: true));
        }
        /// <summary>
        /// A win in a battle with no chapter key, after the first guided battle, while the guide is
        /// in progress and before the intro has been shown.
        /// </summary>
        private bool IsSecondWinResultIntro()
        {
            return _lastBattleWon
                && string.IsNullOrEmpty(_battleChapterKey)
                && Singleton<UserEditorHandler>.Inst.GuideStatePoint != Guide8277Key
                && IsGuideInProgress()
                && Singleton<UserEditorHandler>.Inst.GuideWinIntroShown == 0;
        }
        /// <summary>
        /// Covers the result screen with the blocker only; no dialogue or tips until the score
        /// count finishes.
        /// </summary>
        private void ShowVictoryIntroBlock()
        {
            ShowCanvas();
            if (_block != null) _block.SetActive(true);
            if (_imgBg != null) _imgBg.SetActive(false);
            SetTipObjVisible(false);
            if (_tipFrame != null) _tipFrame.gameObject.SetActive(false);
            if (_btnTouch != null) _btnTouch.SetActive(false);
        }
        /// <summary>
        /// Not persisted; a restore maps 8380 to 8345.
        /// </summary>
        private void ShowGuide8380()
        {
            ShowCanvas();
            if (_block != null) _block.SetActive(true);
            if (_imgBg != null) _imgBg.SetActive(true);
            SetTipObjVisible(true);
            if (_tipBtnList != null) _tipBtnList.SetActive(false);
            GuideNodeUtility.SetTip(_tip9, _tipFrame9, false);
            if (_btnTouch != null) _btnTouch.SetActive(true);
            _contentKey = Guide8380Key;
            SetTipFramePosY(TipFrameEndingPosY);
            RefreshContent(persist: false);
            PlayTipFrameEnterBounce();
        }
        /// <summary>
        /// Also shows intro frame 22, which the next touch hides.
        /// </summary>
        private void ShowGuide8363()
        {
            ShowCanvas();
            if (_block != null) _block.SetActive(true);
            if (_imgBg != null) _imgBg.SetActive(true);
            SetTipObjVisible(true);
            if (_tipBtnList != null) _tipBtnList.SetActive(false);
            if (_btnTouch != null) _btnTouch.SetActive(true);
            if (_tipFrame22 != null) _tipFrame22.SetActive(true);
            _contentKey = Guide8363Key;
            SetTipFramePosY(TipFrameEndingPosY);
            RefreshContent(persist: false);
        }
        private void ShowFirstWinEndStep()
        {
            ShowEndingStepByKey(Guide8345Key);
            PlayTipFrameEnterBounce();
        }
        /// <summary>
        /// Shown after losing the first guided battle; its touch leads back to the battle tip.
        /// </summary>
        private void ShowGuide8331()
        {
            ShowCanvas();
            if (_block != null) _block.SetActive(true);
            if (_imgBg != null) _imgBg.SetActive(true);
            SetTipObjVisible(true);
            if (_tipBtnList != null) _tipBtnList.SetActive(false);
            GuideNodeUtility.SetTip(_tip9, _tipFrame9, false);
            if (_btnTouch != null) _btnTouch.SetActive(true);
            _contentKey = Guide8331Key;
            SetTipFramePosY(TipFrameEndingPosY);
            RefreshContent(persist: true);
            PlayTipFrameEnterBounce();
        }
        /// <summary>
        /// Restarts the starting animation on every spine graphic under the frame, inactive ones
        /// included, at normal speed. A failure is logged and the loop moves on to the next
        /// graphic.
        /// </summary>
        private void RestoreFrameSpineLoop(GameObject frame)
        {
            if (frame == null) return;
            foreach (var graphic in frame.GetComponentsInChildren<SkeletonGraphic>(true))
            {
                if (graphic == null || string.IsNullOrEmpty(graphic.startingAnimation)) continue;
                try
                {
                    graphic.Initialize(true);
                    graphic.timeScale = 1f;
                    graphic.AnimationState.SetAnimation(0, graphic.startingAnimation, graphic.startingLoop);
                }
                catch (Exception e)
                {
                    Debug.LogError("[CanvasGuide] 恢復 Spine 播放失敗 anim=" + graphic.startingAnimation + ": " + e.Message);
                }
            }
        }
        /// <summary>
        /// The first player entry with the user's account decides the result. No entry, or no
        /// player list, means no victory.
        /// </summary>
        private bool IsSelfVictory(TableResult result)
        {
            if (result?.Players == null) return false;
            foreach (var player in result.Players)
            {
                if (player != null && player.Account == Singleton<GameData>.Inst.UserPlayerData.Account)
                    return player.ResultType == ResultTypeVictory;
            }
            return false;
        }
        public void OnEventTrigger(MainStoryEvent events)
        {
            // When the victory walk is skipped, the banner that was waiting for it is shown on the
            // map instead.
            if (events.Type == MainStoryEventType.VictoryWalkSkipped)
            {
                if (!_awaitingVictoryWalk) return;
                _awaitingVictoryWalk = false;
                TryShowMapBannerOnMainStory();
                return;
            }
            if (events.Type != MainStoryEventType.VictoryWalkArrived) return;
            // On arrival at a scene node after a first clear, that scene's walk banner is shown
            // once per account. Scenes 2 and 3 use the result hint text; scene 5 uses 8338.
            _awaitingVictoryWalk = false;
            if (!IsGuideInProgress()) return;
            if (events.ChapterMainKey != GuideChapterKey) return;
            if (events.SceneID == Guide12SceneId && Singleton<UserEditorHandler>.Inst.GuideBattle11Shown == 0)
            {
                Singleton<UserEditorHandler>.Inst.SetGuideBattle11Shown(1);
                ShowGuideWalkBanner(_tipFrame3, _tipFrame3Ani, Guide12SceneId, GuideResultHintKey);
                return;
            }
            if (events.SceneID == Guide13SceneId && Singleton<UserEditorHandler>.Inst.GuideBattle12Shown == 0)
            {
                Singleton<UserEditorHandler>.Inst.SetGuideBattle12Shown(1);
                ShowGuideWalkBanner(_tipFrame4, _tipFrame4Ani, Guide13SceneId, GuideResultHintKey);
                return;
            }
            if (events.SceneID == Guide15SceneId && Singleton<UserEditorHandler>.Inst.GuideBattle14Shown == 0)
            {
                Singleton<UserEditorHandler>.Inst.SetGuideBattle14Shown(1);
                ShowGuideWalkBanner(_tipFrame19, _tipFrame19Ani, Guide15SceneId, Guide8338Key);
            }
        }
        private bool IsGuideInProgress()
        {
            int key = Singleton<UserEditorHandler>.Inst.GuideStatePoint;
            // Any persisted key strictly between 0 and the done key.
            return key > 0 && key < GuideDoneKey;
        }
        /// <summary>
        /// Shows the result hint dialogue low on screen, with the blocker but no background. The
        /// key is persisted.
        /// </summary>
        private void ShowGuide8335()
        {
            ShowCanvas();
            if (_btnTouch != null) _btnTouch.SetActive(true);
            if (_block != null) _block.SetActive(true);
            if (_imgBg != null) _imgBg.SetActive(false);
            SetTipObjVisible(true);
            if (_tipFrame3 != null) _tipFrame3.SetActive(false);
            if (_tipFrame4 != null) _tipFrame4.SetActive(false);
            _contentKey = GuideResultHintKey;
            SetTipFramePosY(TipFrameClosedPosY);
            RefreshContent(persist: true);
            PlayTipFrameEnterBounce();
        }
        /// <summary>
        /// Shows the banner for the first uncleared guide scene after a loss in scenes 1 to 5, but
        /// only at the two map-stage keys. For example, losing scene 2 with scene 1 cleared shows
        /// the banner for scene 2.
        /// </summary>
        private bool TryShowGuideLoseBanner(int lostSceneId)
        {
            int key = Singleton<UserEditorHandler>.Inst.GuideStatePoint;
            if (key != GuideResultHintKey && key != Guide8338Key) return false;
            if (lostSceneId < 1 || lostSceneId > 5) return false;
            int sceneId = FindNextGuideMapScene();
            if (sceneId < 0) return false;
            if (!TryGetMapBanner(sceneId, out GameObject banner, out RectTransform bannerFrame)) return false;
            ShowGuideWalkBanner(banner, bannerFrame, sceneId, key);
            return true;
        }
        /// <summary>
        /// Scenes 1 and 2 share one banner node; any other id gives null and false.
        /// </summary>
        private bool TryGetMapBanner(int sceneId, out GameObject banner, out RectTransform bannerFrame)
        {
            switch (sceneId)
            {
                case 1:
                case 2:
                    banner = _tipFrame3;
                    bannerFrame = _tipFrame3Ani;
                    break;
                case 3:
                    banner = _tipFrame4;
                    bannerFrame = _tipFrame4Ani;
                    break;
                case 4:
                    banner = _tipFrame18;
                    bannerFrame = _tipFrame18Ani;
                    break;
                case 5:
                    banner = _tipFrame19;
                    bannerFrame = _tipFrame19Ani;
                    break;
                default:
                    banner = null;
                    bannerFrame = null;
                    break;
            }
            return banner != null;
        }
        private void HideMapBanners()
        {
            // Bumping the version also stops the banner's tracking loop.
            _mapTipTrackVersion++;
            if (_tipFrame3 != null) _tipFrame3.SetActive(false);
            if (_tipFrame4 != null) _tipFrame4.SetActive(false);
            if (_tipFrame18 != null) _tipFrame18.SetActive(false);
            if (_tipFrame19 != null) _tipFrame19.SetActive(false);
        }
        /// <summary>
        /// Reduces the overlay to one map banner for the first uncleared scene, and returns false
        /// when all five are cleared. The current banner is kept if it already belongs to that
        /// scene. The key is set without refresh or persist. Raycasts are turned off so map clicks
        /// pass through, and `IsGuideRunning` is cleared so a later hide does not finish the guide.
        /// </summary>
        private bool EnterMapBannerOnly(int progressKey)
        {
            int sceneId = FindNextGuideMapScene();
            if (sceneId < 0)
            {
                HideMapBanners();
                _mapBannerSceneId = -1;
                return false;
            }
            GameObject banner = GetActiveMapBanner();
            if (banner == null || sceneId != _mapBannerSceneId)
            {
                if (TryGetMapBanner(sceneId, out GameObject nextBanner, out RectTransform nextFrame))
                {
                    // `ShowCanvas` runs only when the canvas is hidden, because it would reset the
                    // banner state on a visible one.
                    if (!IsGuideCanvasVisible()) ShowCanvas();
                    HideMapBanners();
                    banner = nextBanner;
                    banner.SetActive(true);
                    TrackMapLevelNode(banner, sceneId, null, nextFrame);
                    _mapBannerSceneId = sceneId;
                    PlayBannerLoop(banner, null);
                }
            }
            if (banner == null) return false;
            if (_btnTouch != null) _btnTouch.SetActive(false);
            if (_block != null) _block.SetActive(false);
            if (_imgBg != null) _imgBg.SetActive(false);
            SetTipObjVisible(false);
            SetRaycastTargets(banner, false);
            _contentKey = progressKey;
            Singleton<CacheData>.Inst.IsGuideRunning = false;
            _mapBannerOnly = true;
            return true;
        }
        private void CollapseMapBannerOnly()
        {
            // Only banner-only mode collapses here; a full dialogue is left alone.
            if (!_mapBannerOnly) return;
            _hideKeepProgress = true;
            HideCanvas();
        }
        public void OnMainStoryLevelClick()
        {
            CollapseMapBannerOnly();
        }
        private void TryShowMapBannerOnMainStory()
        {
            int key = Singleton<UserEditorHandler>.Inst.GuideStatePoint;
            if (key != GuideResultHintKey && key != Guide8338Key) return;
            // A visible canvas, a battle, loading, a pending 8339, or a pending walk banner each
            // prevent the banner.
            if (IsGuideCanvasVisible() || _inBattleWindow || _loadingShowing || _waiting8339Show) return;
            if (key == GuideResultHintKey && Singleton<UserEditorHandler>.Inst.Guide8335Shown == 0) return;
            if (_awaitingVictoryWalk) return;
            // If scene 1 is already cleared, the walk banner for scene 2 is marked as shown, so it
            // cannot appear later over the map banner.
            if (key == GuideResultHintKey && Singleton<UserEditorHandler>.Inst.GuideBattle11Shown == 0
                && IsGuideSceneCleared(1))
                Singleton<UserEditorHandler>.Inst.SetGuideBattle11Shown(1);
            EnterMapBannerOnly(key);
        }
        private GameObject GetActiveMapBanner()
        {
            // When more than one banner is active, the earliest scene's banner wins.
            if (_tipFrame3 != null && _tipFrame3.activeSelf) return _tipFrame3;
            if (_tipFrame4 != null && _tipFrame4.activeSelf) return _tipFrame4;
            if (_tipFrame18 != null && _tipFrame18.activeSelf) return _tipFrame18;
            if (_tipFrame19 != null && _tipFrame19.activeSelf) return _tipFrame19;
            return null;
        }
        private int FindNextGuideMapScene()
        {
            // Scans scenes 1 to 5 in order; -1 means all are cleared.
            for (int sceneId = 1; sceneId <= 5; sceneId++)
                if (!IsGuideSceneCleared(sceneId)) return sceneId;
            return -1;
        }
        private bool IsGuideSceneCleared(int sceneId)
        {
            // Three sources count as cleared: the server's furthest point, the chapter unlock
            // check, and this session's record for the same account. For example, winning scene 2
            // before the server catches up still counts scenes 1 and 2 as cleared.
            if (HasServerClearedScene(sceneId)) return true;
            if (MainChapterUnlock.IsStageCleared(GuideChapterKey, sceneId)) return true;
            return sceneId <= _sessionGuideClearedScene && _sessionGuideClearedAccount == GetCurrentAccount();
        }
        private void RecordGuideSceneCleared(string chapterKey, int sceneId)
        {
            if (chapterKey != GuideChapterKey || sceneId <= 0) return;
            string account = GetCurrentAccount();
            // A different account resets the session record before this win is counted.
            if (_sessionGuideClearedAccount != account)
            {
                _sessionGuideClearedAccount = account;
                _sessionGuideClearedScene = 0;
            }
            if (sceneId > _sessionGuideClearedScene) _sessionGuideClearedScene = sceneId;
        }
        private static string GetCurrentAccount()
        {
            return Singleton<CacheData>.Inst.SelfInfo?.Account;
        }
        private static void SetRaycastTargets(GameObject root, bool enabled)
        {
            // Includes inactive children, so graphics shown later in the banner are covered too.
            foreach (var graphic in root.GetComponentsInChildren<Graphic>(true))
                graphic.raycastTarget = enabled;
        }
        /// <summary>
        /// Persists the result hint but shows no dialogue, blocker or background: an empty overlay
        /// with the text hidden.
        /// </summary>
        private void ShowGuideLose()
        {
            ShowCanvas();
            if (_btnTouch != null) _btnTouch.SetActive(false);
            if (_block != null) _block.SetActive(false);
            if (_imgBg != null) _imgBg.SetActive(false);
            SetTipObjVisible(false);
            if (_tipFrame3 != null) _tipFrame3.SetActive(false);
            if (_tipFrame4 != null) _tipFrame4.SetActive(false);
            _contentKey = GuideResultHintKey;
            SetTipFramePosY(TipFrameClosedPosY);
            RefreshContent(persist: true);
        }
        /// <summary>
        /// Shows 8336 centered, with the blocker and touch. Its touch returns to the lobby for
        /// 8337.
        /// </summary>
        private void ShowGuide8336()
        {
            ShowCanvas();
            SetTipObjVisible(true);
            if (_tipFrame3 != null) _tipFrame3.SetActive(false);
            if (_tipFrame4 != null) _tipFrame4.SetActive(false);
            if (_block != null) _block.SetActive(true);
            if (_btnTouch != null) _btnTouch.SetActive(true);
            _contentKey = Guide8336Key;
            SetTipFramePosY(0f);
            RefreshContent(persist: true);
            PlayTipFrameEnterBounce();
        }
        private async UniTaskVoid ShowGuide8337Async()
        {
            int guard = _asyncGuardVersion;
            // After the delay the guard is checked, so a reset during the wait shows nothing.
            await UniTask.Delay(Guide8337DelayMs, cancellationToken: this.GetCancellationTokenOnDestroy());
            if (guard != _asyncGuardVersion) return;
            ShowCanvas();
            if (_btnTouch != null) _btnTouch.SetActive(true);
            if (_block != null) _block.SetActive(true);
            if (_imgBg != null) _imgBg.SetActive(true);
            SetTipObjVisible(true);
            if (_tipFrame3 != null) _tipFrame3.SetActive(false);
            if (_tipFrame4 != null) _tipFrame4.SetActive(false);
            if (_tipBtnList != null) _tipBtnList.SetActive(false);
            GuideNodeUtility.SetTip(_tip5, _tipFrame5, false);
            _contentKey = Guide8337Key;
            SetTipFramePosY(0f);
            RefreshContent(persist: true);
            PlayTipFrameEnterBounce();
            Singleton<ClientSend>.Inst.SystemCondition();
            var lobby = GetLobby();
            // The character unlock show is started in the lobby alongside the dialogue.
            if (lobby != null) lobby.PlayCharacterUnlockShow();
        }
        /// <summary>
        /// Shows the character entry tip without a touch button; only the tip moves the guide on.
        /// </summary>
        private void ShowGuide8281()
        {
            ShowCanvas();
            if (_btnTouch != null) _btnTouch.SetActive(false);
            if (_block != null) _block.SetActive(true);
            if (_imgBg != null) _imgBg.SetActive(true);
            SetTipObjVisible(true);
            if (_tipFrame3 != null) _tipFrame3.SetActive(false);
            if (_tipFrame4 != null) _tipFrame4.SetActive(false);
            if (_tipBtnList != null) _tipBtnList.SetActive(true);
            GuideNodeUtility.SetTip(_tip5, _tipFrame5, true);
            AlignLobbyEntryTips();
            _contentKey = Guide8281Key;
            SetTipFramePosY(0f);
            RefreshContent(persist: true);
        }
        /// <summary>
        /// Sets the key and persists it in one step.
        /// </summary>
        private void SetContent(int key)
        {
            _contentKey = key;
            RefreshContent(true);
        }
        public void OnEventTrigger(LobbyCharacterEvent events)
        {
            if (events.Type == LobbyCharacterEventType.PlayCharacterLevelUpStart)
            {
                // Once the level-up show has started, the shorter start timeout is replaced by the
                // longer finish timeout.
                if (_waitingCharLevelUpFinish) StartCharLevelUpWaitTimeout(CharLevelUpFinishTimeoutMs);
                return;
            }
            if (events.Type == LobbyCharacterEventType.PlayCharacterLevelUpFinish)
            {
                if (!_waitingCharLevelUpFinish) return;
                StopWaitingCharLevelUp();
                ShowGuideSkillUpgradeDone().Forget();
                return;
            }
            if (events.Type != LobbyCharacterEventType.SkillLevelUp) return;
            if (!_waitingSkillUpgrade) return;
            _waitingSkillUpgrade = false;
            // A missing result, a non-zero error code or an error string puts the upgrade tip back
            // for another try.
            if (events.SkillUpLvInfo == null || events.SkillUpLvInfo.e != 0
                || !string.IsNullOrEmpty(events.SkillUpLvInfo.ErrString))
            {
                RetryGuideSkillUpgrade();
                return;
            }
            if (IsFrostSegment)
            {
                var characterExp = events.SkillUpLvInfo.UpdataSkills?.Character;
                // In the frost segment a level rise means waiting for the level-up show. For
                // example, level 3 to 4 waits; an after-level of 0 counts as no rise.
                if (characterExp != null && characterExp.AfterLv != 0 && characterExp.AfterLv > characterExp.BeforeLv)
                {
                    _waitingCharLevelUpFinish = true;
                    StartCharLevelUpWaitTimeout(CharLevelUpStartTimeoutMs);
                    return;
                }
            }
            ShowGuideSkillUpgradeDone().Forget();
        }
        /// <summary>
        /// The new version makes any older timeout routine exit when it wakes.
        /// </summary>
        private void StartCharLevelUpWaitTimeout(int timeoutMs)
        {
            _charLevelUpWaitVersion++;
            WaitCharLevelUpFinishTimeout(_charLevelUpWaitVersion, timeoutMs).Forget();
        }
        private void StopWaitingCharLevelUp()
        {
            _waitingCharLevelUpFinish = false;
            _charLevelUpWaitVersion++;
        }
        /// <summary>
        /// If the show never reports finishing, this moves on to the done text after the timeout.
        /// It exits when a reset, a newer wait, or the finish event has already handled it.
        /// </summary>
        private async UniTaskVoid WaitCharLevelUpFinishTimeout(int waitVersion, int timeoutMs)
        {
            int guard = _asyncGuardVersion;
            await UniTask.Delay(timeoutMs, cancellationToken: this.GetCancellationTokenOnDestroy());
            if (guard != _asyncGuardVersion || waitVersion != _charLevelUpWaitVersion) return;
            if (!_waitingCharLevelUpFinish) return;
            Debug.LogWarning(string.Format("[Guide] 寒霜升級等角色升級演出逾時({0}ms)，直接接 8288", timeoutMs));
            StopWaitingCharLevelUp();
            ShowGuideSkillUpgradeDone().Forget();
        }
        /// <summary>
        /// Shows the upgrade tip again with the segment's upgrade text, so the player can retry.
        /// </summary>
        private void RetryGuideSkillUpgrade()
        {
            SetTipObjVisible(true);
            if (_tipBtnList != null) _tipBtnList.SetActive(true);
            GuideNodeUtility.SetTip(_tip8, _tipFrame8, true);
            AlignStudentSkillTips();
            if (_block != null) _block.SetActive(true);
            SetTipFramePosY(0f);
            SetContent(IsFrostSegment ? Guide8287Key : Guide8284Key);
        }
        /// <summary>
        /// After the delay it sets the touch mode for the segment, so the next touch goes to free
        /// play (8285) or to the character detail (8288).
        /// </summary>
        private async UniTaskVoid ShowGuideSkillUpgradeDone()
        {
            int guard = _asyncGuardVersion;
            await UniTask.Delay(SkillUpgradeDoneDelayMs, cancellationToken: this.GetCancellationTokenOnDestroy());
            if (guard != _asyncGuardVersion) return;
            if (_block != null) _block.SetActive(true);
            if (_imgBg != null) _imgBg.SetActive(true);
            SetTipObjVisible(true);
            if (_tipBtnList != null) _tipBtnList.SetActive(false);
            GuideNodeUtility.SetTip(_tip8, _tipFrame8, false);
            bool frost = IsFrostSegment;
            if (frost) _step8288Mode = true;
            else _step8285Mode = true;
            if (_btnTouch != null) _btnTouch.SetActive(true);
            SetTipFramePosY(TipFrame8289PosY);
            SetContent(frost ? Guide8288Key : Guide8285Key);
        }
        /// <summary>
        /// Unlike banner-only mode, this keeps the dialogue and the blocker. The touch appears only
        /// after the banner's first animation loop. The key is not persisted, and the dialogue
        /// bounces only if the canvas was hidden before.
        /// </summary>
        private void ShowGuideWalkBanner(GameObject banner, RectTransform bannerFrame, int sceneId,
            int progressKey = GuideResultHintKey)
        {
            if (banner == null) return;
            bool wasHidden = !IsGuideCanvasVisible();
            ShowCanvas();
            if (_btnTouch != null) _btnTouch.SetActive(false);
            if (_block != null) _block.SetActive(true);
            if (_imgBg != null) _imgBg.SetActive(false);
            SetTipObjVisible(true);
            HideMapBanners();
            banner.SetActive(true);
            TrackMapLevelNode(banner, sceneId, null, bannerFrame);
            _mapBannerSceneId = sceneId;
            PlayBannerLoop(banner, () =>
            {
                if (_btnTouch != null) _btnTouch.SetActive(true);
            });
            _contentKey = progressKey;
            SetTipFramePosY(progressKey == Guide8338Key ? TipFrame8338PosY : TipFrameClosedPosY);
            RefreshContent(persist: false);
            if (wasHidden) PlayTipFrameEnterBounce();
        }
        private void SetTipObjVisible(bool visible)
        {
            if (_tipObj != null) _tipObj.SetActive(visible);
        }
        // 橫幅 Spine 循環播放；onFirstComplete 只在第一圈播完時觸發
        private void PlayBannerLoop(GameObject banner, Action onFirstComplete)
        {
            // `fired` keeps the callback to one call, because the loop's Complete event fires at
            // the end of every loop.
            bool fired = false;
            Action onComplete = () =>
            {
                if (fired) return;
                fired = true;
                onFirstComplete?.Invoke();
            };
            var spineGo = GuideNodeUtility.FindChildByName(banner, "frame1 (1)");
            var graphic = spineGo != null ? spineGo.GetComponent<SkeletonGraphic>() : null;
            string animation = graphic != null ? graphic.startingAnimation : null;
            // Without a spine graphic or animation, the callback runs at once so the touch button
            // is not left hidden.
            if (graphic == null || string.IsNullOrEmpty(animation))
            {
                onComplete();
                return;
            }
            try
            {
                graphic.Initialize(true);
                graphic.timeScale = 1f;
                graphic.AnimationState.SetAnimation(0, animation, true).Complete += entry => onComplete();
            }
            catch (Exception e)
            {
                Debug.LogError("[CanvasGuide] 播放橫幅 Spine 失敗 anim=" + animation + ": " + e.Message);
                // Called after a playback failure as well, so the step can still move on.
                onComplete();
            }
        }
    }
}
