/*
 * Drives the story dialogue overlay that appears during story battles. A SetPlot event parses the
 * current chapter scene's trigger map. The start and end condition events then look up the story
 * key for the battle-start or battle-end trigger, and either play that story one line per click or
 * go straight to the fight or the result. Dialogue rows come from StoryTable and are cached by
 * story key and sort order. When a story runs out of rows, it ends by sending user/next, starting
 * or pausing the fight, or raising PlotEndResult. Two cancellable waits, the plot start delay and
 * the user/next timeout, live in fields and are cancelled on lobby return, destroy and the
 * matching server events.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Spine.Unity;
using UnityEngine;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Utility
{
    /// <summary>
    /// Subscribes to all five event types in RegisterEvent and removes them in UnregisterEvent.
    /// BattlePlotEvents are dropped unless the cached card game type is a story type.
    /// </summary>
    public class CanvasBattlePlot : BaseUIController, IEventListener<LobbyEvent>, IEventListener<BattlePlotEvent>,
        IEventListener<QUAMEDOR.GameEvent>, IEventListener<TableEvent>, IEventListener<PlotEvent>
    {
        /// <summary>
        /// Holds the message id last passed to SetStartKey and shown in the tip frame.
        /// </summary>
        private string _startKey = "6101";
        /// <summary>
        /// Sort order of the line currently shown within _storyKey. It is reset to 1 when a story
        /// starts and incremented per click, so after two clicks the line with sort order 3 is
        /// requested.
        /// </summary>
        private int _currentStatus = 1;
        private PlotTipFrameActor _tipFrameActor;

        private const string DefaultStartKey = "6101";
        /// <summary>
        /// Story being played; OnClickEnter pairs it with _currentStatus to fetch the next line.
        /// </summary>
        private string _storyKey = "";
        private GameObject _btnClick, _btnSkip;
        /// <summary>
        /// True once Fight has run or the battle is a reconnect. PauseGame reads it to decide
        /// between starting the fight and sending a pause.
        /// </summary>
        private bool _isSendFightPacket;
        /// <summary>
        /// Set from the end-condition event and cleared by CheckNext, so user/next is sent at most
        /// once per end condition.
        /// </summary>
        private bool _isWatiToNextPacket;

        /// <summary>
        /// Latest table state taken from GameEvent. When a story ends, StateTableResult leads to
        /// PlotEndResult and anything else leads to PauseGame.
        /// </summary>
        private string _tableState = "";

        /// <summary>
        /// Key sent with UserTimePause when a story ends while the fight is already running.
        /// </summary>
        private const string PauseKeyPlay = "play";

        private const string StateTableInit = "TableInit";
        private const string StateTableResult = "TableResult";

        /// 戰鬥開始後，等待多久才顯示開場劇情
        private const int PlotStartDelayMs = 2000;

        /// <summary>
        /// How long the click button stays hidden after each advance.
        /// </summary>
        private const int ClickCooldownMs = 1000;

        /// 送出 user/next 後等待伺服器回 table/init 的上限
        private const int UserNextTimeoutMs = 15000;

        /// user/next 逾時計時的取消來源
        private CancellationTokenSource _userNextTimeoutCts;

        // 顯示第一句劇情
        public void ShowDummyDialogue()
        {
            ShowDummyDialogueSequence(0);
        }

        public void ShowDummyDialogueSequence(int dialogueIndex)
        {
            // Only indexes inside the cached list are shown; any other index just logs a warning.
            var dialogues = GetDummyDialogues();
            if (dialogueIndex >= 0 && dialogueIndex < dialogues.Count)
            {
                var dialogue = dialogues[dialogueIndex];
                UpdateBattlePlot(dialogue);
            }
            else
            {
                UnityEngine.Debug.LogWarning($"[CanvasBattlePlot] Dialogue index {dialogueIndex} out of range.");
            }
        }

        // 依 storyId + sortOrder 顯示對話，找不到對話則結束劇情
        public void ShowDialogueById(string storyId, int sortOrder)
        {
            // The cache is refreshed first, so a swapped StoryTable list is seen before the
            // lookup.
            EnsureDialogueCache();

            // If the table holds duplicate pairs, the map returns the first row loaded for that
            // story and sort order.
            if (_dialogueMap.TryGetValue((storyId, sortOrder), out var dialogue))
            {
                ShowCanvas();
                UpdateBattlePlot(dialogue);
            }
            else
            {
                // No row means the story is over. CheckNext sends user/next if one was requested.
                // Otherwise a finished table raises PlotEndResult, and any other state goes to
                // PauseGame.
                if (!CheckNext())
                {
                    if (_tableState == StateTableResult)
                    {
                        TableEvent.Trigger(TableEventType.PlotEndResult);
                    }
                    else
                    {
                        PauseGame(PauseKeyPlay);
                    }
                }

                // The frame and canvas are hidden on every ending path.
                _tipFrameActor.Hide();
                HideCanvas();
            }
        }

        // 依 storyId 顯示第一句對話
        public void ShowStoryDialogues(string storyId)
        {
            // An unknown story key skips the dialogue entirely and starts the fight.
            if (HasStory(storyId))
            {
                // Stories always open at sort order 1. A story whose rows start at another number
                // finds no row and ends immediately.
                ShowDialogueById(storyId, 1);
                // The click button is enabled only after the first line is on screen.
                _btnClick.gameObject.SetActive(true);
            }
            else
            {
                Fight();
            }
        }

        // 劇情表裡有沒有這個 story_key
        private bool HasStory(string storyId)
        {
            EnsureDialogueCache();
            return _storyKeySet.Contains(storyId);
        }

        // 設定開始字串
        public void SetStartKey(string startKey, int status = 0)
        {
            _startKey = startKey;
            // The tip frame receives the current sort order held in _currentStatus together with
            // the message id.
            _tipFrameActor.SetTipFrameText(_startKey, _currentStatus);
        }

        // 關閉
        public override void HideCanvas()
        {
            base.HideCanvas();
            // Hiding also removes the skip button and clears every character slot, so the next
            // story starts from an empty frame.
            _btnSkip.SetActive(false);
            _tipFrameActor.HideAllSlots();
        }

        // 開啟
        public override void ShowCanvas()
        {
            base.ShowCanvas();
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();
            // Children are located by name under the root. The tip frame must be initialized here
            // before any dialogue can be shown.
            _tipFrameActor = Utilities.Select(RootTransformCache, transform, "TipFrame").GetComponent<PlotTipFrameActor>();
            _tipFrameActor.InitializedUI();

            _btnClick = Utilities.Select(RootTransformCache, transform, "Btn_Click");
            _btnSkip = Utilities.Select(RootTransformCache, transform, "btn_skip");
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<BattlePlotEvent>(this);
            EventMGR.Subscribe<QUAMEDOR.GameEvent>(this);
            EventMGR.Subscribe<TableEvent>(this);
            EventMGR.Subscribe<PlotEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<BattlePlotEvent>(this);
            EventMGR.UnSubscribe<QUAMEDOR.GameEvent>(this);
            EventMGR.UnSubscribe<TableEvent>(this);
            EventMGR.UnSubscribe<PlotEvent>(this);
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            // Leaving for the lobby drops both pending waits, so a delayed plot or a timeout
            // cannot fire outside the battle.
            if (events.Type == LobbyEventType.GoTo && events.LobbyTarget == LobbyTarget.Lobby)
            {
                CancelPlotStart();
                CancelUserNextTimeout();
                HideCanvas();
            }
        }

        public void OnEventTrigger(QUAMEDOR.GameEvent events)
        {
            switch (events.Type)
            {
                case QUAMEDOR.GameEventType.TableInit:
                    _tableState = StateTableInit;
                    break;

                case QUAMEDOR.GameEventType.TableResult:
                    _tableState = StateTableResult;
                    break;

                // Leaving the room ends any pending user/next timeout.
                case QUAMEDOR.GameEventType.QuitRoom:
                    CancelUserNextTimeout();
                    break;
            }
        }

        /// <summary>收到 table/init 即取消 user/next 逾時計時。</summary>
        public void OnEventTrigger(TableEvent events)
        {
            if (events.Type == TableEventType.TableInit)
            {
                CancelUserNextTimeout();
            }
        }

        /// 等待 room/pve 結果：失敗時回寫大廳的卡牌遊戲類型
        public void OnEventTrigger(PlotEvent events)
        {
            // Results matter only while a room/pve request sent by SendPacket is pending; every
            // other PlotEvent is ignored.
            if (!_isAwaitingRoomPVE) return;

            switch (events.Type)
            {
                case PlotEventType.EnterBattleSucceeded:
                    _isAwaitingRoomPVE = false;
                    break;

                // Entry failed, so the card game type set for the story battle is rolled back to
                // the lobby's value.
                case PlotEventType.EnterBattleFailed:
                    _isAwaitingRoomPVE = false;
                    RestoreLobbyCardGameType();
                    break;
            }
        }

        public void OnEventTrigger(BattlePlotEvent events)
        {
            // Battles that are not story battles ignore every BattlePlotEvent.
            if (!IsStoryBattle()) return;

            switch (events.Type)
            {
                case BattlePlotEventType.ShowBattlePlot:
                    ShowCanvas();
                    break;

                case BattlePlotEventType.HideBattlePlot:
                    CancelPlotStart();
                    HideCanvas();
                    break;

                case BattlePlotEventType.SetPlot:
                    // The chapter key and scene id are kept for SendPacket, and the scene's
                    // trigger map is parsed for the start and end lookups.
                    _pendingChapterMainKey = events.ChapterMainKey;
                    _pendingChapterSceneID = events.ChapterSceneID;
                    GetChapterData(events.ChapterMainKey, events.ChapterCharacterKey, events.ChapterSceneID);
                    break;

                case BattlePlotEventType.CheckEnterCondition:
                    SendPacket();
                    break;

                case BattlePlotEventType.CheckStartCondition:
                    // Any earlier delay is cancelled first so repeated start events do not stack.
                    // On reconnect the fight is treated as already started and no story plays.
                    // Otherwise the battle-start story plays after the delay, or the fight begins
                    // at once if there is none.
                    CancelPlotStart();

                    if (CacheData.Inst.ReconnectInfo.Reconnect)
                    {
                        _isSendFightPacket = true;
                    }
                    else
                    {
                        _isSendFightPacket = false;

                        var key = GetStoryKeyByTrigger("戰鬥開始");
                        if (key != "")
                        {
                            WaitToStart(key).Forget();
                        }
                        else
                        {
                            Fight();
                        }
                    }

                    break;

                case BattlePlotEventType.CheckEndCondition:
                    // A key that names a story missing from the table is treated the same as no
                    // story. With no story, CheckNext sends user/next if asked; otherwise
                    // PlotEndResult is raised directly.
                    _isWatiToNextPacket = events.IsWaitToNext;
                    var keyEnd = GetStoryKeyByTrigger("戰鬥結束");
                    if (keyEnd != "" && !HasStory(keyEnd))
                    {
                        UnityEngine.Debug.LogWarning(
                            $"[CanvasBattlePlot] 結束劇情 {keyEnd} 不在劇情表，略過直接結算");
                        keyEnd = "";
                    }

                    if (keyEnd != "")
                    {
                        _storyKey = keyEnd;
                        _currentStatus = 1;
                        ShowStoryDialogues(keyEnd);
                    }
                    else
                    {
                        if (!CheckNext())
                        {
                            TableEvent.Trigger(TableEventType.PlotEndResult);
                        }
                    }

                    break;

                case BattlePlotEventType.UpdateBattlePlot:
                    // This event type has no handling here.
                    break;
            }
        }

        /// 依觸發名稱在目前面板劇情回傳 KEY
        public string GetStoryKeyByTrigger(string triggerName)
        {
            // Only the first entry matching GameData's scene id is consulted. If that entry lacks
            // the trigger, "" is returned without checking later entries, and "" is also returned
            // when no entry matches. Callers treat "" as no story.
            var sceneId = GameData.Inst.SceneID;
            foreach (var data in _conditionDataList)
            {
                if (data.SceneId == sceneId)
                {
                    data.PlotMap.TryGetValue(triggerName, out var storyKey);
                    return storyKey ?? "";
                }
            }

            return "";
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            // The click button advances the dialogue; the skip button sends the battle request and
            // hides the canvas.
            _btnClick.GetOrAddComponent<ClickEvent>().OnClickCall = OnClickEnter;
            _btnSkip.GetOrAddComponent<ClickEvent>().OnClickCall = OnClickSkip;
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // The canvas starts hidden until a story or show event arrives.
            HideCanvas();
        }

        protected override void OnDestroy()
        {
            // Both waits are cancelled before the base teardown runs.
            CancelPlotStart();
            CancelUserNextTimeout();
            base.OnDestroy();
        }

        /// 直接開打
        private void Fight()
        {
            // The flag is set before the rule tip appears, and ShowStartFight runs only when
            // CanvasGameRuleTip calls it back.
            _isSendFightPacket = true;
            CanvasGameRuleTip.ShowThen(ShowStartFight);
        }

        /// 開始戰鬥的提示畫面
        private static void ShowStartFight()
        {
            QUAMEDOR.CanvasStartFightEvent.Trigger(QUAMEDOR.CanvasStartFightEventType.ShowCanvas);
        }

        /// 只有劇情試煉（41）跟劇情模式（4）會觸發
        private static bool IsStoryBattle()
        {
            // Accepts only the two story game types of NowCardGameType.
            var gameType = CacheData.Inst.GetCardGameType();
            return gameType == (int)NowCardGameType.Story || gameType == (int)NowCardGameType.StoryTest;
        }

        /// 等 2 秒後顯示劇情，取消來源見 CancelPlotStart
        private async UniTaskVoid WaitToStart(string key)
        {
            // Replaces any earlier delay. The new source is linked to the destroy token, so
            // destroying the object also ends the wait.
            CancelPlotStart();
            var cts = CancellationTokenSource
                .CreateLinkedTokenSource(SafeGetDestroyToken());
            _plotStartCts = cts;
            var canceled = await UniTask.Delay(
                    PlotStartDelayMs,
                    cancellationToken: cts.Token)
                .SuppressCancellationThrow();
            if (canceled)
            {
                // Cancel 那一側已呼 Dispose
                return;
            }

            // Only the source this call created is cleared and disposed; a field pointing at a
            // newer source is left alone.
            if (_plotStartCts == cts)
            {
                _plotStartCts = null;
                cts.Dispose();
            }

            // The game type is checked again because it may have changed during the delay.
            if (!IsStoryBattle()) return;
            _storyKey = key;
            _currentStatus = 1;
            ShowStoryDialogues(key);
        }

        /// 結束剛排上的劇情延遲
        private void CancelPlotStart()
        {
            // Cancelling makes the awaiting WaitToStart return early, so it never touches the
            // source after it is disposed here.
            if (_plotStartCts == null) return;
            _plotStartCts.Cancel();
            _plotStartCts.Dispose();
            _plotStartCts = null;
        }

        /// 暫停遊戲
        void PauseGame(string key)
        {
            // If the fight has not begun yet, finishing a story starts it instead of pausing.
            if (!_isSendFightPacket)
            {
                Fight();
            }
            else
            {
                ClientSend.Inst.UserTimePause(key);
            }
        }

        //點擊進入
        void OnClickEnter()
        {
            // Asks for the next sort order. When no such row exists, ShowDialogueById ends the
            // story.
            _currentStatus++;

            ShowDialogueById(_storyKey, _currentStatus);
            // The button is hidden for the cooldown, so rapid taps cannot skip several lines at
            // once.
            ClickCooldownAsync().Forget();
        }

        /// 點擊後隱藏按鈕，冷卻 1 秒再顯示
        private async UniTaskVoid ClickCooldownAsync()
        {
            _btnClick.SetActive(false);
            var canceled = await UniTask.Delay(
                    ClickCooldownMs,
                    cancellationToken: SafeGetDestroyToken())
                .SuppressCancellationThrow();
            // A destroyed Unity object compares equal to null, so a button removed during the wait
            // is not touched.
            if (canceled || _btnClick == null)
            {
                return;
            }

            _btnClick.SetActive(true);
        }

        /// 點擊跳過
        private void OnClickSkip()
        {
            // Skipping sends the same room/pve request as CheckEnterCondition.
            SendPacket();
            HideCanvas();
        }

        /// 檢查是否要送出 user/next
        /// 回傳是否送出封包，呼叫端要是沒送出就自己驅動下一段
        private bool CheckNext()
        {
            // Returns false when no user/next was requested, leaving the caller to drive the next
            // step.
            if (!_isWatiToNextPacket)
            {
                return false;
            }

            _isWatiToNextPacket = false;
            // The block overlay goes up before user/next is sent. The timeout then runs until
            // table/init, quitting the room, returning to the lobby or destroy cancels it.
            BlockEvent.Trigger(BlockEventType.ShowBlock);
            ClientSend.Inst.UserNext("");
            WaitUserNextTimeout().Forget();

            return true;
        }

        /// 劇情開始延遲的取消來源
        private CancellationTokenSource _plotStartCts;

        /// 送出 user/next 後，逾時未收到 table/init 就回報失敗
        private async UniTaskVoid WaitUserNextTimeout()
        {
            CancelUserNextTimeout();
            var cts = CancellationTokenSource
                .CreateLinkedTokenSource(SafeGetDestroyToken());
            _userNextTimeoutCts = cts;
            var canceled = await UniTask.Delay(
                    UserNextTimeoutMs,
                    cancellationToken: cts.Token)
                .SuppressCancellationThrow();
            // A run whose source was cancelled or replaced returns without reporting anything.
            if (canceled || _userNextTimeoutCts != cts)
            {
                return;
            }
            _userNextTimeoutCts = null;
            cts.Dispose();

            // Reached only after the full timeout passes with no table/init.
            UserNextComment.Fail(
                $"user|next timeout {UserNextTimeoutMs}ms");
        }

        /// 取消 user/next 逾時計時
        private void CancelUserNextTimeout()
        {
            if (_userNextTimeoutCts == null) return;
            _userNextTimeoutCts.Cancel();
            _userNextTimeoutCts.Dispose();
            _userNextTimeoutCts = null;
        }

        /// 送出戰鬥請求
        void SendPacket()
        {
            // If the chapter cannot be entered, the lobby game type is restored and no request is
            // sent.
            if (!MainChapterUnlock.CheckOpenBeforeEnter(_pendingChapterMainKey))
            {
                RestoreLobbyCardGameType();
                return;
            }

            var skillList = CharacterRemarkTool.Inst.GetRemarkSkillList();
            var fightCharacterID = UserEditorHandler.Inst.FightCharacterID;
            // Set before sending, so the PlotEvent result handler accepts the reply.
            _isAwaitingRoomPVE = true;
            ClientSend.Inst.RoomPVE("", _pendingChapterMainKey, "",
                _pendingChapterSceneID, fightCharacterID, skillList);
        }

        /// 將回大廳狀態回寫
        private static void RestoreLobbyCardGameType()
        {
            // Restores the card game type saved in the account data, with -1 meaning none saved. A
            // saved value of 4 is restored as 4, while -1 falls back to Normal.
            var restoreType = LocalConfig.Inst.GetAccountData().NowCardGameType;
            CacheData.Inst.SetCardGameType(restoreType != -1 ? restoreType : (int)NowCardGameType.Normal);
        }

        /// 已送出 room/pve、正在等待進入戰鬥的結果
        private bool _isAwaitingRoomPVE;

        private string _pendingChapterMainKey = "";
        private int _pendingChapterSceneID;
        /// <summary>
        /// Replaced on each SetPlot and emptied when the scene is not found, which makes every
        /// trigger lookup return "".
        /// </summary>
        private List<ChapterConditionData> _conditionDataList = new List<ChapterConditionData>();
        private readonly List<BattleDialogueData> _dialogueList = new List<BattleDialogueData>();
        /// <summary>
        /// Keyed by story key and sort order. It keeps only the first row for each pair, while
        /// _dialogueList keeps every row.
        /// </summary>
        private readonly Dictionary<(string, int), BattleDialogueData> _dialogueMap = new Dictionary<(string, int), BattleDialogueData>();
        private readonly HashSet<string> _storyKeySet = new HashSet<string>();
        /// <summary>
        /// Compared by reference, so the cache is rebuilt only when GetAllStories returns a
        /// different list instance.
        /// </summary>
        private List<StoryClass> _cachedStorySource; // 資料表更換時重建快取

        private void GetChapterData(string key, string characterKey, int index)
        {
            // Character chapters look the scene up by key and the index as given. Main chapters
            // instead treat the index as 1-based, so index 1 reads scenes[0], and 0 or anything
            // past the count logs a warning and clears the conditions.
            if (!string.IsNullOrEmpty(characterKey))
            {
                var characterScene = ChapterCharactersTable.Inst.FindSceneByKeyAndID(characterKey, index);
                if (characterScene == null)
                {
                    UnityEngine.Debug.LogWarning(
                        $"[CanvasBattlePlot] 角色章節 {characterKey} 找不到第 {index} 個場景，本關不套劇情條件");
                    _conditionDataList = new List<ChapterConditionData>();
                    return;
                }

                _conditionDataList = ChapterConditionParser.ParseAll(characterScene.StoryCondition);
                return;
            }

            var scenes = ChapterMainsTable.Inst.FindAllScenesByKey(key);
            var chapterIndex = index - 1;
            if (scenes == null || chapterIndex < 0 || chapterIndex >= scenes.Count)
            {
                UnityEngine.Debug.LogWarning(
                    $"[CanvasBattlePlot] 章節 {key} 找不到第 {index} 個場景（共 {(scenes != null ? scenes.Count : 0)} 個），本關不套劇情條件");
                _conditionDataList = new List<ChapterConditionData>();
                return;
            }

            var condition = scenes[chapterIndex].StoryCondition;
            _conditionDataList = ChapterConditionParser.ParseAll(condition);
        }

        // 用 StoryTable 建快取
        private List<BattleDialogueData> GetDummyDialogues()
        {
            EnsureDialogueCache();
            return _dialogueList;
        }

        // 資料表更換時重建快取
        private void EnsureDialogueCache()
        {
            var stories = StoryTable.Inst.GetAllStories();
            // The same list instance means the cached rows are still current.
            if (ReferenceEquals(stories, _cachedStorySource)) return;

            _cachedStorySource = stories;
            _dialogueList.Clear();
            _dialogueMap.Clear();
            _storyKeySet.Clear();
            foreach (var row in stories)
            {
                var dialogue = new BattleDialogueData
                {
                    StoryId = row.STORY_KEY,
                    SortOrder = row.SORT_ORDER,
                    BGM = row.BGM,
                    Sound = row.SOUND,
                    CharacterIds = row.CHARACTERS_IMAGE,
                    CharacterEffect = row.CHARACTERS_EFFECT,
                    CharacterName = row.CHARACTERS_NAME,
                    MessageId = row.MESSAGE_ID
                };
                _dialogueList.Add(dialogue);
                var key = (dialogue.StoryId, dialogue.SortOrder);
                if (!_dialogueMap.ContainsKey(key))
                {
                    _dialogueMap.Add(key, dialogue);
                }
                // Rows with a null story key are still cached but are never reported by HasStory.
                if (dialogue.StoryId != null) _storyKeySet.Add(dialogue.StoryId);
            }
        }

        // 用 StoryTable 的資訊 Seter
        private void UpdateBattlePlot(BattleDialogueData dialogue)
        {
            // The side, 0 or 1, positions the title and is passed to SetStartKey.
            var speakerSide = GetSpeakerSide(dialogue.CharacterEffect);

            _tipFrameActor.SetTipFrameTitle(dialogue.CharacterName, speakerSide);
            _tipFrameActor.Show();
            SetStartKey(dialogue.MessageId, speakerSide);

            // 依角色效果設定角色欄位
            _tipFrameActor.ApplyCharacterSlots(dialogue.CharacterIds, dialogue.CharacterEffect);
        }

        // 看 characters_effect 前兩位誰活動誰講話
        private static int GetSpeakerSide(List<string> effects)
        {
            // Only the first two effects are read, and "active" wins over any speaking effect. For
            // example, ["jump", "active"] gives 1 and ["shock", "glitch"] gives 0. Null, empty or
            // unmatched input gives 0.
            if (effects == null || effects.Count == 0) return 0;

            var first = effects[0]?.Trim();
            var second = effects.Count > 1 ? effects[1]?.Trim() : null;
            if (first == "active") return 0;
            if (second == "active") return 1;
            if (IsSpeakingEffect(first)) return 0;
            if (IsSpeakingEffect(second)) return 1;
            return 0;
        }

        // 說話中的效果檔案
        private static bool IsSpeakingEffect(string effect)
        {
            // Effects treated as marking the current speaker when neither side is "active".
            return effect == "glitch" || effect == "in" || effect == "shock" || effect == "jump";
        }
    }

    /// <summary>
    /// One scene's map from trigger name to story key, built by ChapterConditionParser.ParseAll and
    /// read by GetStoryKeyByTrigger.
    /// </summary>
    public class ChapterConditionData
    {
        public int SceneId;
        public Dictionary<string, string> PlotMap = new Dictionary<string, string>();
    }
}
