/*
 * Holds the player's remark record, a server-stored blob of preferences: fight character, lobby
 * skin, rank teams, emoji slots and per-guide progress flags. It keeps this record in sync with
 * the server in both directions. SetUserRemark takes a load reply, Gzip-decompresses and parses
 * it, then queues guide restoration, sets up tutorial state and reports the fight character. Each
 * setter changes _remarkData in place and usually calls SaveEditor, which sends the whole record
 * as JSON and counts it as pending until OnRemarkSetAck arrives. While sets are pending, server
 * data younger than the timeout is ignored so it cannot overwrite newer local edits.
 */
using UnityEngine;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// Remork info
    /// </summary>
    public class UserEditorHandler : Singleton<UserEditorHandler>
    {
        /// <summary>
        /// Used when no fight character is set (id 0), both for the report and for the lobby skin
        /// lookup.
        /// </summary>
        private const int DEFAULT_CHARACTER_ID = 100001;
        /// <summary>
        /// Skin used when the character list is missing or holds no skin for the character.
        /// </summary>
        private const int DEFAULT_SKIN_ID = 100101;
        /// <summary>
        /// TutorialStatus values: -1 means not yet set and is turned into 1 in CacheData on load. 0
        /// starts a fresh guide when GuideStatePoint is 0.
        /// </summary>
        private const int TUTORIAL_UNINITIALIZED = -1;
        private const int TUTORIAL_INITIALIZED = 1;
        private const int TUTORIAL_DONE = 0;
        /// <summary>
        /// Number of rank team slots. Default arrays and padded team name lists have this length,
        /// and SetRankTeamName ignores indices outside 0..2.
        /// </summary>
        private const int RANK_CHARACTER_SLOT_COUNT = 3;
        private const string SAVE_CONTEXT_FIGHT_CHARACTER = "FightCharacter";
        private const string SAVE_CONTEXT_RANK_CHARACTERS = "RankCharacters";
        private const string SAVE_CONTEXT_RANK_TEAM_NAME = "RankTeamName";
        private const string SAVE_CONTEXT_GUEST_IAP_BIND_TIP = "GuestIapBindTip";
        
        private RemarkUserGetClass _remarkData;
        /// <summary>
        /// Last character id sent by ReportFightCharacter; unforced reports of the same id are
        /// skipped. ResetData sets it to 0, so the next load reports again.
        /// </summary>
        private int _reportedFightCharacterID;

        /// <summary>
        /// Counts first-load retries made by callers. It is cleared whenever a reply is handled
        /// (empty or parsed) and by ResetData.
        /// </summary>
        public int FirstLoadRetryCount { get; private set; }
        public void IncrementFirstLoadRetry() { FirstLoadRetryCount++; }

        /// <summary>
        /// When nothing is loaded, these getters return a new default object on each call, so
        /// writing into it is not stored. When a record is loaded, they return its live list or
        /// array, so changing elements changes _remarkData without a save.
        /// </summary>
        public List<int> CharacterFavoritesList => _remarkData?.CharacterFavoritesList ?? new List<int>();
        public int[] RankCharacterIDs => _remarkData?.RankCharacterIDs ?? new int[RANK_CHARACTER_SLOT_COUNT];
        public int FightCharacterID => _remarkData?.UsingFightCharacter ?? 0;
        public int LobbySkinID => _remarkData?.UsingLobbySkin ?? 0;
        public int GuideStatePoint => _remarkData?.GuideStatePoint ?? 0;

        public bool IsRemarkLoaded => _remarkData != null;

        // ✅ true：至少處理過一次伺服器 loadall 回應；false：完全沒有
        // 用來區分「玩家沒設定過」和「server 掛掉 / 讀取失敗」
        private bool _hasLoadedRemarkFromServer = false;
        public bool HasLoadedRemarkFromServer => _hasLoadedRemarkFromServer;
        public int RankingGuideStatePoint => _remarkData?.RankingGuideStatePoint ?? 0;
        public int EsterGuideStatePoint => _remarkData?.EsterGuideStatePoint ?? 0;
        public int Guide8335Shown => _remarkData?.Guide8335Shown ?? 0;
        public int GuideWinIntroShown => _remarkData?.GuideWinIntroShown ?? 0;
        public int GuideBattle11Shown => _remarkData?.GuideBattle11Shown ?? 0;
        public int GuideBattle12Shown => _remarkData?.GuideBattle12Shown ?? 0;
        public int GuideBattle13Shown => _remarkData?.GuideBattle13Shown ?? 0;
        public int GuideBattle14Shown => _remarkData?.GuideBattle14Shown ?? 0;
        public int GuideFrostSegment => _remarkData?.GuideFrostSegment ?? 0;
        /// <summary>
        /// Defaults vary: -1 for the bind tip state and tutorial status, an empty string for card
        /// reads, and 0 for the rest above.
        /// </summary>
        public int GuestIapBindTipState => _remarkData?.GuestIapBindTipState ?? -1;
        public string TutorialCardRead => _remarkData?.TutorialCardRead ?? string.Empty;
        public int TutorialStatus => _remarkData?.TutorialStatus ?? -1;

        /// <summary>
        /// Seconds after the last send during which server data is ignored while sets are still
        /// pending.
        /// </summary>
        private const float PendingSetTimeoutSec = 10f;
        /// <summary>
        /// Raised by each SaveEditor call and lowered by each OnRemarkSetAck, never below 0.
        /// </summary>
        private int _pendingSetCount = 0;
        private float _lastSetSentTime = 0f;

        public void ResetData()
        {
            _remarkData = null;
            _reportedFightCharacterID = 0;
            _pendingSetCount = 0;
            _hasLoadedRemarkFromServer = false; // 重置旗標
            FirstLoadRetryCount = 0;
            NickNameChangeLimit.Clear();
        }

        public RemarkUserGetClass GetUserRemark() => _remarkData;

        public void SetUserRemark(RemarkUserGetInfo remarkInfo)
        {
            if (remarkInfo == null) return;
            // An empty remark counts as a handled reply for a player with nothing saved. It is
            // marked loaded but keeps _remarkData as it is (null if never set), so getters return
            // defaults.
            if (string.IsNullOrEmpty(remarkInfo.Remark))
            {
                _hasLoadedRemarkFromServer = true;
                FirstLoadRetryCount = 0;
                return;
            }

            try
            {
                // ✅ remarkInfo.Remark 可能是壓縮過的 Base64，要先解壓
                var json = Singleton<Gzip>.Inst.DecompressString(remarkInfo.Remark);
                var parsed = JsonUtility.FromJson<RemarkUserGetClass>(json);
                // A null parse leaves the loaded flag unset. An empty record is created only so
                // getters and setters have an object.
                if (parsed == null)
                {
                    if (_remarkData == null) _remarkData = new RemarkUserGetClass();
                    return;
                }

                _hasLoadedRemarkFromServer = true;
                FirstLoadRetryCount = 0; // 成功觸發 → 重置重試計數，下次斷線可以重來

                // ✅ 還有未回應的 set 請求時，忽略 server 的舊資料
                if (_pendingSetCount > 0 && _remarkData != null)
                {
                    // The loaded flag and retry count are already updated even when the data is
                    // dropped. Example: a set is sent at 100.0 s and a stale reply arrives at
                    // 104.0 s, so elapsed is 4 < 10 and the reply is dropped with no guide restore
                    // or report. If it arrives at 111.0 s, elapsed is 11, the pending count is
                    // treated as lost, reset to 0, and the reply is applied.
                    float elapsed = UnityEngine.Time.realtimeSinceStartup - _lastSetSentTime;
                    if (elapsed < PendingSetTimeoutSec)
                        return;
                    _pendingSetCount = 0;
                }

                // Replaces the whole record; local edits not yet sent are lost.
                _remarkData = parsed;

                // Guide choice: a non-zero GuideStatePoint resumes that guide. Otherwise a
                // TutorialStatus of 0 starts a fresh guide, and any other status starts neither.
                // Each callback looks up its canvas through the service locator and skips a
                // missing service.
                if (_remarkData.GuideStatePoint != 0)
                    Singleton<BaseCreate>.Inst.CloneGuide(() =>
                    {
                        var guide = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasGuide>();
                        guide?.TryRestoreGuide();
                    });
                else if (_remarkData.TutorialStatus == TUTORIAL_DONE)
                    Singleton<BaseCreate>.Inst.CloneGuide(() =>
                    {
                        var guide = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasGuide>();
                        guide?.TryStartFreshGuide();
                    });

                // The ranking guide restores only for positive points, while the Ester guide
                // restores for any non-zero value, negatives included.
                if (_remarkData.RankingGuideStatePoint > 0)
                    Singleton<BaseCreate>.Inst.CloneRankingGuide(() =>
                    {
                        var rankingGuide = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasRankingGuide>();
                        rankingGuide?.TryRestore();
                    });

                if (_remarkData.EsterGuideStatePoint != 0)
                    Singleton<BaseCreate>.Inst.CloneEsterGuide(() =>
                    {
                        var esterGuide = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasEsterGuide>();
                        esterGuide?.TryRestore();
                    });

                // Reads _remarkData, which is non-null at this point.
                InitializeTutorialStatus();

                // 用 server 的 fightID 上報，確保非強制性
                ReportFightCharacter(FightCharacterID != 0 ? FightCharacterID : DEFAULT_CHARACTER_ID);
            }
            catch (Exception)
            {
                // Decompress or parse failures are swallowed and the loaded flag stays unset. An
                // existing record is kept unchanged; otherwise an empty one is created.
                if (_remarkData == null)
                    _remarkData = new RemarkUserGetClass();
            }
        }

        public void NewCharacter(int characterID)
        {
            // Unknown ids are ignored before anything is recorded or saved.
            if (Singleton<CharacterTable>.Inst.FindDataByID(characterID) == null) return;
            Singleton<NewCharacterTool>.Inst.Remark(characterID, SAVE_CONTEXT_NEW_CHARACTER);
            SetFightCharacterID(characterID);
        }

        public void SetFightCharacterID(int characterID)
        {
            EnsureRemarkDataInitialized();

            // Stores the raw id, possibly 0. The fallback below only affects the skin lookup, the
            // background event and the report.
            _remarkData.UsingFightCharacter = characterID;

            int finalID = characterID != 0 ? characterID : DEFAULT_CHARACTER_ID;
            int skinID = GetCharacterSkinID(finalID);

            // The lobby skin follows the character's equipped skin. SetLobbySkinID does not save,
            // so the SaveEditor below sends both fields.
            SetLobbySkinID(skinID);
            TriggerBackgroundEvent(finalID, skinID);

            SaveEditor(SAVE_CONTEXT_FIGHT_CHARACTER);
            // Forced so the server hears the choice even when it repeats the last reported id.
            ReportFightCharacter(finalID, force: true);
        }

        /// <summary>
        /// 通知 server 目前非強制性 / 強制性的角色 ID 有改變
        /// 至少改變過一次 同個 ID 就不會再送了
        /// </summary>
        private void ReportFightCharacter(int characterID, bool force = false)
        {
            if (!force && characterID == _reportedFightCharacterID)
                return;
            _reportedFightCharacterID = characterID;
            Singleton<ClientSend>.Inst.SelfCharacter(characterID);
        }

        public void SetLobbySkinID(int skinID)
        {
            EnsureRemarkDataInitialized();
            // No save here; the value is sent with the next SaveEditor from any setter.
            _remarkData.UsingLobbySkin = skinID;
        }

        public void SetTutorialStatus(int status)
        {
            EnsureRemarkDataInitialized();
            _remarkData.TutorialStatus = status;
            // Saves even when the status is unchanged.
            SaveEditor();
        }

        public void SetTutorialCardRead(string csv)
        {
            EnsureRemarkDataInitialized();
            // This and most setters below return early on an unchanged value, so no request is
            // sent.
            if (_remarkData.TutorialCardRead == csv) return;
            _remarkData.TutorialCardRead = csv;
            SaveEditor();
        }

        public void SetGuideStatePoint(int key)
        {
            EnsureRemarkDataInitialized();
            if (_remarkData.GuideStatePoint == key) return;
            _remarkData.GuideStatePoint = key;
            SaveEditor();
        }

        public void SetRankingGuideStatePoint(int key)
        {
            EnsureRemarkDataInitialized();
            if (_remarkData.RankingGuideStatePoint == key) return;
            _remarkData.RankingGuideStatePoint = key;
            SaveEditor();
        }

        public void SetEsterGuideStatePoint(int key)
        {
            EnsureRemarkDataInitialized();
            if (_remarkData.EsterGuideStatePoint == key) return;
            _remarkData.EsterGuideStatePoint = key;
            SaveEditor();
        }

        public void SetGuideBattle12Shown(int value)
        {
            EnsureRemarkDataInitialized();
            if (_remarkData.GuideBattle12Shown == value) return;
            _remarkData.GuideBattle12Shown = value;
            SaveEditor();
        }

        public void SetGuideBattle13Shown(int value)
        {
            EnsureRemarkDataInitialized();
            if (_remarkData.GuideBattle13Shown == value) return;
            _remarkData.GuideBattle13Shown = value;
            SaveEditor();
        }

        public void SetGuideBattle14Shown(int value)
        {
            EnsureRemarkDataInitialized();
            if (_remarkData.GuideBattle14Shown == value) return;
            _remarkData.GuideBattle14Shown = value;
            SaveEditor();
        }

        public void SetGuideFrostSegment(int value)
        {
            EnsureRemarkDataInitialized();
            if (_remarkData.GuideFrostSegment == value) return;
            _remarkData.GuideFrostSegment = value;
            SaveEditor();
        }

        public void SetGuideWinIntroShown(int value)
        {
            EnsureRemarkDataInitialized();
            if (_remarkData.GuideWinIntroShown == value) return;
            _remarkData.GuideWinIntroShown = value;
            SaveEditor();
        }

        public void SetGuide8335Shown(int value)
        {
            EnsureRemarkDataInitialized();
            if (_remarkData.Guide8335Shown == value) return;
            _remarkData.Guide8335Shown = value;
            SaveEditor();
        }

        public void SetGuideBattle11Shown(int value)
        {
            EnsureRemarkDataInitialized();
            if (_remarkData.GuideBattle11Shown == value) return;
            _remarkData.GuideBattle11Shown = value;
            SaveEditor();
        }

        public int ClubDayBossDifficulty => _remarkData?.ClubDayBossDifficulty ?? 0;
        public int ClubDayBossHintDay => _remarkData?.ClubDayBossHintDay ?? -1;
        public long ClubWeekPrizePopupWeekID => _remarkData?.ClubWeekPrizePopupWeekID ?? -1;
        private const string SAVE_CONTEXT_CLUB_DAY_BOSS = "ClubDayBoss";
        private const string SAVE_CONTEXT_CLUB_WEEK_PRIZE_POPUP = "ClubWeekPrizePopup";
        private const string SAVE_CONTEXT_EMOJI_SLOTS = "EmojiSlots";
        private const string SAVE_CONTEXT_NEW_CHARACTER = "NewCharacter";

        /// <summary>
        /// Empty array when nothing is loaded or the slots are null; otherwise the stored list,
        /// viewed read-only.
        /// </summary>
        public IReadOnlyList<string> EmojiSlots => (IReadOnlyList<string>)_remarkData?.EmojiSlots ?? Array.Empty<string>();

        public void SetClubDayBossDifficulty(int difficulty)
        {
            EnsureRemarkDataInitialized();
            if (_remarkData.ClubDayBossDifficulty == difficulty) return;
            _remarkData.ClubDayBossDifficulty = difficulty;
            SaveEditor(SAVE_CONTEXT_CLUB_DAY_BOSS);
        }

        public void SetClubDayBossHintDay(int dayKey)
        {
            EnsureRemarkDataInitialized();
            if (_remarkData.ClubDayBossHintDay == dayKey) return;
            _remarkData.ClubDayBossHintDay = dayKey;
            SaveEditor(SAVE_CONTEXT_CLUB_DAY_BOSS);
        }

        public void SetClubWeekPrizePopupWeekID(long weekID)
        {
            EnsureRemarkDataInitialized();
            if (_remarkData.ClubWeekPrizePopupWeekID == weekID) return;
            _remarkData.ClubWeekPrizePopupWeekID = weekID;
            SaveEditor(SAVE_CONTEXT_CLUB_WEEK_PRIZE_POPUP);
        }

        public void SetEmojiSlots(List<string> itemNames)
        {
            EnsureRemarkDataInitialized();
            // Null input is treated as an empty list. A new list is stored, so later changes to
            // itemNames are not picked up.
            var next = itemNames ?? new List<string>();
            // SequenceEqual checks order as well as values: [a,b] against [b,a] counts as a change
            // and is saved.
            if (_remarkData.EmojiSlots != null && _remarkData.EmojiSlots.SequenceEqual(next)) return;
            _remarkData.EmojiSlots = new List<string>(next);
            SaveEditor(SAVE_CONTEXT_EMOJI_SLOTS);
        }

        public void SetGuestIapBindTipState(int value)
        {
            EnsureRemarkDataInitialized();
            if (_remarkData.GuestIapBindTipState == value) return;
            _remarkData.GuestIapBindTipState = value;
            SaveEditor(SAVE_CONTEXT_GUEST_IAP_BIND_TIP);
        }

        public int[] GetRankCharacters() => RankCharacterIDs;

        public void SetRankCharacters(int[] rankCharacterIDs)
        {
            EnsureRemarkDataInitialized();
            // Null resets to three zero slots. The given array itself is stored, so later changes
            // to it by the caller alter the record.
            _remarkData.RankCharacterIDs = rankCharacterIDs ?? new int[RANK_CHARACTER_SLOT_COUNT];
            SaveEditor(SAVE_CONTEXT_RANK_CHARACTERS);
        }

        public string GetRankTeamName(int teamIndex)
        {
            // Missing lists, out-of-range indices and null entries give an empty name; the code
            // getter below gives -1 in the same cases.
            var names = _remarkData?.RankTeamNames;
            if (names == null || teamIndex < 0 || teamIndex >= names.Count)
                return "";
            return names[teamIndex] ?? "";
        }

        public int GetRankTeamNameCode(int teamIndex)
        {
            var codes = _remarkData?.RankTeamNameCodes;
            if (codes == null || teamIndex < 0 || teamIndex >= codes.Count)
                return -1;
            return codes[teamIndex];
        }

        public void SetRankTeamName(int teamIndex, string customName, int nameCode)
        {
            // Does nothing before a remark exists or for indices outside the three slots.
            if (_remarkData == null) return;
            if (teamIndex < 0 || teamIndex >= RANK_CHARACTER_SLOT_COUNT) return;
            var names = _remarkData.RankTeamNames ?? new List<string>();
            var codes = _remarkData.RankTeamNameCodes ?? new List<int>();
            while (names.Count < RANK_CHARACTER_SLOT_COUNT) names.Add("");
            while (codes.Count < RANK_CHARACTER_SLOT_COUNT) codes.Add(-1);
            // Lists are padded to three entries first. Example: names ["A"], codes null, index 2
            // and name "C" give names ["A","","C"] and codes [-1,-1,nameCode].
            names[teamIndex] = customName ?? "";
            codes[teamIndex] = nameCode;
            _remarkData.RankTeamNames = names;
            _remarkData.RankTeamNameCodes = codes;
            SaveEditor(SAVE_CONTEXT_RANK_TEAM_NAME);
        }

        public int GetEquippedSkinID(int characterID)
        {
            var characters = Singleton<CacheData>.Inst.CharacterListInfo?.Characters;
            if (characters == null) return 0;
            // Returns 0 when the character list or the character is missing, with no default skin,
            // unlike GetCharacterSkinID.
            return characters.Find(x => x.CharacterID == characterID)?.SkinID ?? 0;
        }

        /// <summary>
        /// 把目前 remark 全部打回 server
        /// </summary>
        public void SaveEditor(string context = "")
        {
            // Nothing is sent before a remark exists.
            if (_remarkData == null) return;

            var json = BuildRemarkJson();
            // Every send raises the pending count and restarts the timeout window that
            // SetUserRemark checks.
            _pendingSetCount++;
            _lastSetSentTime = UnityEngine.Time.realtimeSinceStartup;
            Singleton<ClientSend>.Inst.RemarkUserSet(json.ToString(), context);
        }

        /// <summary>
        /// server 回應 set 時呼叫：扣掉一個待處理的 set
        /// </summary>
        public void OnRemarkSetAck()
        {
            // Clamped at 0, so an extra or late ack cannot make the count negative.
            _pendingSetCount = Math.Max(0, _pendingSetCount - 1);
        }

        private void EnsureRemarkDataInitialized()
        {
            if (_remarkData == null)
            {
                _remarkData = new RemarkUserGetClass();
            }
        }

        private void InitializeTutorialStatus()
        {
            // Analytics receives the raw status before -1 is mapped.
            TutorialAnalytics.OnRemarkTutorialStatusLoaded(_remarkData.TutorialStatus);
            // Status -1 writes 1 through CacheData's setter; any other value is copied into
            // TutorialPart2Status instead.
            if (_remarkData.TutorialStatus == TUTORIAL_UNINITIALIZED)
            {
                Singleton<CacheData>.Inst.SetTutorialStatus(TUTORIAL_INITIALIZED);
            }
            else
            {
                Singleton<CacheData>.Inst.TutorialPart2Status = _remarkData.TutorialStatus;
            }
        }

        private int GetCharacterSkinID(int characterID)
        {
            var characters = Singleton<CacheData>.Inst.CharacterListInfo?.Characters;
            if (characters == null)
                return DEFAULT_SKIN_ID;

            var characterInfo = characters.Find(x => x.CharacterID == characterID);

            // Skin 0 counts as unset and falls back to the default skin.
            if (characterInfo != null && characterInfo.SkinID != 0)
                return characterInfo.SkinID;

            return DEFAULT_SKIN_ID;
        }

        private void TriggerBackgroundEvent(int characterID, int skinID)
        {
            BackgroundEvent.Trigger(BackgroundEventType.SetCharacterSkin, characterID, skinID.ToString(), 0, false);
        }

        private JObject BuildRemarkJson()
        {
            // Builds the full record for every save; fields not listed here are not sent. The
            // emoji key comes from SAVE_CONTEXT_EMOJI_SLOTS, and DateTime records the send time in
            // UTC.
            return new JObject
            {
                ["UsingFightCharacter"] = _remarkData.UsingFightCharacter,
                ["UsingLobbySkin"] = _remarkData.UsingLobbySkin,
                ["RankCharacterIDs"] = JArray.FromObject(_remarkData.RankCharacterIDs),
                ["RankTeamNames"] = JArray.FromObject(_remarkData.RankTeamNames ?? new List<string>()),
                ["RankTeamNameCodes"] = JArray.FromObject(_remarkData.RankTeamNameCodes ?? new List<int>()),
                ["CharacterFavoritesList"] = JArray.FromObject(_remarkData.CharacterFavoritesList),
                ["TutorialStatus"] = _remarkData.TutorialStatus,
                ["GuideStatePoint"] = _remarkData.GuideStatePoint,
                ["RankingGuideStatePoint"] = _remarkData.RankingGuideStatePoint,
                ["EsterGuideStatePoint"] = _remarkData.EsterGuideStatePoint,
                ["Guide8335Shown"] = _remarkData.Guide8335Shown,
                ["GuideWinIntroShown"] = _remarkData.GuideWinIntroShown,
                ["GuideBattle11Shown"] = _remarkData.GuideBattle11Shown,
                ["GuideBattle12Shown"] = _remarkData.GuideBattle12Shown,
                ["GuideBattle13Shown"] = _remarkData.GuideBattle13Shown,
                ["GuideBattle14Shown"] = _remarkData.GuideBattle14Shown,
                ["GuideFrostSegment"] = _remarkData.GuideFrostSegment,
                ["GuestIapBindTipState"] = _remarkData.GuestIapBindTipState,
                ["TutorialCardRead"] = _remarkData.TutorialCardRead ?? string.Empty,
                ["ClubDayBossDifficulty"] = _remarkData.ClubDayBossDifficulty,
                ["ClubDayBossHintDay"] = _remarkData.ClubDayBossHintDay,
                ["ClubWeekPrizePopupWeekID"] = _remarkData.ClubWeekPrizePopupWeekID,
                [UserEditorHandler.SAVE_CONTEXT_EMOJI_SLOTS] = JArray.FromObject(_remarkData.EmojiSlots ?? new List<string>()),
                ["DateTime"] = DateTime.UtcNow
            };
        }
    }
}
