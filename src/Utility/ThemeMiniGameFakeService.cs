/*
 * Implements IThemeMiniGameService on the device itself. Per-level best stars, attempt counts,
 * played flags and the event's coin total are kept in PlayerPrefs, while issued start ids and
 * their start times are kept only in memory. Start checks the level and its open window, raises
 * the attempt count and issues an id. Settle must get that id back for the same level, measures
 * play time from it, and writes stars only on a new best, adding coin from
 * ThemeMiniGameFrame.CalcGrants before the event end. Every callback runs synchronously before the
 * method returns.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 開發用假連線：成績存在目前手機裝置上。
    /// </summary>
    public class ThemeMiniGameFakeService : IThemeMiniGameService
    {
        // 這關還沒開放
        private static string TXT_NOT_OPEN
        {
            get { return ThemeSeasonEvents.Msg(41130, "這關還沒開放"); }
        }

        // 查無此關卡
        private static string TXT_NO_LEVEL
        {
            get { return ThemeSeasonEvents.Msg(41131, "查無此關卡"); }
        }

        // 開局已失效，請重新開始
        private static string TXT_BAD_START
        {
            get { return ThemeSeasonEvents.Msg(41132, "開局已失效，請重新開始"); }
        }

        // 星數不正確
        private static string TXT_BAD_STARS
        {
            get { return ThemeSeasonEvents.Msg(41133, "星數不正確"); }
        }

        private const string PREFS_PREFIX = "ThemeMiniGameFake";

        private const string FIELD_STARS = "stars";

        private const string FIELD_TRIES = "tries";

        private const string FIELD_PLAYED = "played";

        private const string FIELD_COIN = "coin";

        private const int MAX_STARS = 3;

        // 由 Start() 發出去的開局編號與關卡編號
        private readonly Dictionary<string, int> _openStarts = new Dictionary<string, int>();

        // 開局編號對應的開始秒數（結算時用來算遊玩時間）
        private readonly Dictionary<string, float> _startTimes = new Dictionary<string, float>();

        /// <summary>
        /// Builds one record per level the table lists for the event. A level never played reads
        /// back as zeros with Played false, because Read falls back to 0, and NeedPrev is never set
        /// here.
        /// </summary>
        public void LoadRecords(int eventId, Action<Dictionary<int, ThemeMiniGameLevelRecord>> callback)
        {
            Dictionary<int, ThemeMiniGameLevelRecord> result = new Dictionary<int, ThemeMiniGameLevelRecord>();
            List<MiniGameLevelClass> levels = MiniGameLevelTable.Inst.GetByEvent(eventId);
            for (int i = 0; i < levels.Count; i++)
            {
                result[levels[i].LEVEL_NO] = Read(eventId, levels[i].LEVEL_NO);
            }
            if (callback != null)
            {
                callback(result);
            }
        }

        public void Start(int eventId, int levelNo, Action<ThemeMiniGameStartReply> callback)
        {
            ThemeMiniGameStartReply reply = new ThemeMiniGameStartReply();
            MiniGameLevelClass level = MiniGameLevelTable.Inst.FindByLevelNo(eventId, levelNo);
            if (level == null)
            {
                reply.Error = TXT_NO_LEVEL;
            }
            else if (!MiniGameLevelTable.IsOpen(level, SeasonTime.NowMs()))
            {
                reply.Error = TXT_NOT_OPEN;
            }
            else
            {
                ThemeMiniGameLevelRecord record = Read(eventId, levelNo);
                reply.Ok = true;
                // The attempt is counted at start, so a run that is never settled still uses up a
                // number. Example: with 2 stored tries this gives 3, and event 7 level 3 gets
                // StartId DEV-7-3-3.
                reply.Attempt = record.Attempts + 1;
                reply.StartId = string.Format("DEV-{0}-{1}-{2}", eventId, levelNo, reply.Attempt);
                _openStarts[reply.StartId] = levelNo;
                // This is in seconds since app launch, and the ids live only in this instance, so
                // ids from an earlier app run can't be settled.
                _startTimes[reply.StartId] = Time.realtimeSinceStartup;
                SetInt(eventId, levelNo, FIELD_TRIES, reply.Attempt);
                SetInt(eventId, levelNo, FIELD_PLAYED, 1);
                // Writes the tries and played flag to disk now, before any settle.
                PlayerPrefs.Save();
            }
            if (callback != null)
            {
                callback(reply);
            }
        }

        public void Settle(int eventId, ThemeMiniGameSession session, ThemeMiniGameResult result, Action<ThemeMiniGameSettleReply> callback)
        {
            ThemeMiniGameSettleReply reply = new ThemeMiniGameSettleReply();
            // A failed run counts as 0 stars whatever Stars says. That always passes the range
            // check and can never beat a stored best, so it settles Ok with no writes.
            int newStars = result.Cleared ? result.Stars : 0;
            ThemeMiniGameLevelRecord old = Read(eventId, session.Level);
            reply.PrevStars = old.BestStars;
            reply.BestStars = old.BestStars;
            reply.EventEnded = ThemeMiniGameFrame.IsEnded(eventId, SeasonTime.NowMs());

            int startLevel;
            // The id must have come from Start on this instance for this same level; any other id,
            // or one for a different level, fails here.
            if (!_openStarts.TryGetValue(session.StartId, out startLevel) || startLevel != session.Level)
            {
                reply.Error = TXT_BAD_START;
            }
            else if (newStars < 0 || newStars > MAX_STARS)
            {
                reply.Error = TXT_BAD_STARS;
            }
            else
            {
                MiniGameLevelClass level = MiniGameLevelTable.Inst.FindByLevelNo(eventId, session.Level);
                // With no stored start time the elapsed time is 0, which makes TooShort true
                // whenever MIN_PLAY_SEC is above 0.
                float elapsed = _startTimes.TryGetValue(session.StartId, out float beganAt)
                    ? Time.realtimeSinceStartup - beganAt
                    : 0f;
                // Removing both entries lets each start id settle once; a repeat gets
                // TXT_BAD_START.
                _openStarts.Remove(session.StartId);
                _startTimes.Remove(session.StartId);

                reply.Ok = true;
                // A missing level row skips the time check, and CalcGrants then pays nothing.
                reply.TooShort = level != null && elapsed < level.MIN_PLAY_SEC;
                if (!reply.TooShort && newStars > old.BestStars)
                {
                    // 活動已過結束日：成績照算，幣不再發
                    if (!reply.EventEnded)
                    {
                        reply.Grants.AddRange(ThemeMiniGameFrame.CalcGrants(level, old.BestStars, newStars));
                        // Adds this settle's coin to the stored total, after Grants is filled.
                        // Example: best 1 to 3 with STAR2_COIN 20 and STAR3_COIN 30 adds 50.
                        PlayerPrefs.SetInt(CoinKey(eventId), GetEarnedCoin(eventId) + reply.TotalCoin);
                    }
                    reply.BestStars = newStars;
                    // Stars are saved even after the event end; only the coin stops.
                    SetInt(eventId, session.Level, FIELD_STARS, newStars);
                    PlayerPrefs.Save();
                }
            }
            if (callback != null)
            {
                callback(reply);
            }
        }

        // 假連線沒有「上一關要先過」的規則（見 ThemeMiniGameLevelRecord.NeedPrev）
        public bool IsBlockedByPrev(int eventId, int levelNo)
        {
            return false;
        }

        public int GetEarnedCoin(int eventId)
        {
            return PlayerPrefs.GetInt(CoinKey(eventId), 0);
        }

        public void ClearRecords(int eventId)
        {
            PlayerPrefs.DeleteKey(CoinKey(eventId));
            List<MiniGameLevelClass> levels = MiniGameLevelTable.Inst.GetByEvent(eventId);
            for (int i = 0; i < levels.Count; i++)
            {
                PlayerPrefs.DeleteKey(Key(eventId, levels[i].LEVEL_NO, FIELD_STARS));
                PlayerPrefs.DeleteKey(Key(eventId, levels[i].LEVEL_NO, FIELD_TRIES));
                PlayerPrefs.DeleteKey(Key(eventId, levels[i].LEVEL_NO, FIELD_PLAYED));
            }
            PlayerPrefs.Save();
        }

        private static ThemeMiniGameLevelRecord Read(int eventId, int levelNo)
        {
            return new ThemeMiniGameLevelRecord
            {
                BestStars = PlayerPrefs.GetInt(Key(eventId, levelNo, FIELD_STARS), 0),
                Attempts = PlayerPrefs.GetInt(Key(eventId, levelNo, FIELD_TRIES), 0),
                Played = PlayerPrefs.GetInt(Key(eventId, levelNo, FIELD_PLAYED), 0) == 1
            };
        }

        private static void SetInt(int eventId, int levelNo, string field, int value)
        {
            PlayerPrefs.SetInt(Key(eventId, levelNo, field), value);
        }

        private static string CoinKey(int eventId)
        {
            return string.Format("{0}_{1}_{2}", PREFS_PREFIX, eventId, FIELD_COIN);
        }

        private static string Key(int eventId, int levelNo, string field)
        {
            // Example: event 7, level 3 and stars give ThemeMiniGameFake_7_3_stars. The coin key
            // has one fewer segment, so the two layouts never produce the same string.
            return string.Format("{0}_{1}_{2}_{3}", PREFS_PREFIX, eventId, levelNo, field);
        }
    }
}
