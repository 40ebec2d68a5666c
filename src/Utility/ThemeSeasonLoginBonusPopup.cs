/*
 * Auto-opens the season login bonus page from the lobby when a reward can be claimed, at most once
 * per saved day key. TryQueue finds the open LOGIN_BONUS event and compares its event-and-date key
 * with the one in PlayerPrefs. If they differ, it queues OpenIfClaimable on the lobby popup queue,
 * which re-checks the lobby and stores the key only when it actually opens the page.
 */
#region

using Lobby;
using UnityEngine;
using Utility.Singleton;

#endregion

namespace Utility
{
    /// <summary>
    /// 主題季登入禮每日浮窗：進大廳後若當季有登入禮且今天還沒領，
    /// 排進共用登入浮窗佇列顯示；可領時開啟 CanvasThemeLoginBonus。
    /// <para />
    /// 每日只自動彈一次（隔天再彈）；走大廳登入浮窗佇列，避免疊浮窗。
    /// </summary>
    public static class ThemeSeasonLoginBonusPopup
    {
        private const string QUEUE_KEY = "ThemeSeasonLoginBonus";
        private const string PREFS_AUTO_SHOWN = "ThemeSeasonLoginBonus_AutoShown";

        /// <summary>進大廳時呼叫；今天已彈過、無登入禮、或不能領就什麼都不做。</summary>
        public static void TryQueue()
        {
            // 大廳登入禮開關關閉時不彈；假資料服務只在 QA 示範資料注入時才彈。
            if (!MonthlySignEntry.Available)
                return;
            if (ThemeSeasonEvents.Service is ThemeSeasonFakeService && !QA_ThemeSeasonDemoTable.IsInjected)
                return;
            var row = FindToday(out var shownKey);
            // shownKey is the event id plus the yyyyMMdd date, so a new day or another event no
            // longer matches the saved value.
            if (row == null || PlayerPrefs.GetString(AutoShownKey(), string.Empty) == shownKey)
                return;

            var eventId = row.EVENT_ID;
            LobbyLoginPopupQueue.RunWhenIdle(QUEUE_KEY,
                                             () => OpenIfClaimable(eventId, shownKey));
        }

        public static void ClearAutoShown()
        {
            PlayerPrefs.DeleteKey(AutoShownKey());
            PlayerPrefs.Save();
        }

        private static void OpenIfClaimable(int eventId, string shownKey)
        {
            // The queue may run later. If the player has left the lobby or its canvas is hidden,
            // nothing opens and no key is saved, so a later TryQueue retries.
            if (Singleton<CacheData>.Inst.GetNowPosition() != NowPosition.Lobby
                || !MonoSingleton<LobbyServiceLocator>.Inst.TryGetService<CanvasLobby>(
                    out var lobby)
                || lobby == null
                || !lobby.IsCanvasShown)
                return;

            CanvasThemeLoginBonus.HasClaimableToday(eventId, claimable =>
            {
                if (!claimable)
                    return;
                PlayerPrefs.SetString(AutoShownKey(), shownKey);
                PlayerPrefs.Save();
                CanvasThemeLoginBonus.Open(eventId);
            });
        }

        private static string AutoShownKey()
        {
            // Kept per player ID; without SelfInfo the suffix is 0.
            return $"{PREFS_AUTO_SHOWN}_{Singleton<CacheData>.Inst.SelfInfo?.ID ?? 0}";
        }

        private static SeasonEventClass FindToday(out string shownKey)
        {
            shownKey = string.Empty;
            var now = SeasonTime.NowMs();
            var season = SeasonTable.Inst.GetCurrent(now);
            if (season == null)
                return null;

            var row = SeasonEventTable.Inst.FindBySeason(season.SEASON_ID)
                .Find(item => item.TEMPLATE_TYPE == "LOGIN_BONUS" && item.IsOpen(now));
            if (row != null)
                shownKey = $"{row.EVENT_ID}_{SeasonTime.DateOf(now):yyyyMMdd}";
            return row;
        }
    }
}
