/*
 * Builds the challenge-card event page and the text that lists which cards a battle advanced.
 * Render splits the event's missions from SeasonMissionTable into cards (kind Card) and everything
 * else, which it treats as total-completion rewards. It counts cards whose own progress in Reply
 * reaches ACHIEVED_QUANTITY, adds each card followed by its routes, then the totals, and sets the
 * header last. BuildAdvanceHint turns mission IDs into bulleted text or null. ShowAdvanceHint
 * shows that text in a message box, while the dev buttons feed it simulated battle results and
 * then call Reload.
 */
using System.Collections.Generic;
using System.Text;
using Cysharp.Threading.Tasks;

namespace Utility
{
    /// <summary>
    /// 挑戰卡頁：每張卡任一路線達標就算完成，一場戰鬥可同時推進多張卡。
    /// </summary>
    public class CanvasThemeChallengeCard : ThemeSeasonPageBase
    {
        /// <summary>
        /// Hides the base page's ADDRESS with new; Open passes this value to OpenPage.
        /// </summary>
        public new const string ADDRESS = "Cav_ThemeChallengeCard.prefab";

        /// <summary>
        /// Each text property calls ThemeSeasonEvents.Msg on every read, so a localized string is
        /// used when the message table has one and the Chinese fallback otherwise.
        /// </summary>
        private static string TXT_TITLE { get { return ThemeSeasonEvents.Msg(41251, "挑戰卡"); } }
        /// <summary>
        /// {0} is the number of completed cards and {1} is the total card count, both filled in by
        /// Render.
        /// </summary>
        private static string TXT_INFO { get { return ThemeSeasonEvents.Msg(41254, "每張卡任一路線達標就完成；一場戰鬥可同時推進多張卡\n已完成 {0}／{1} 張"); } }
        private static string TXT_CARD { get { return ThemeSeasonEvents.Msg(41252, "挑戰卡 {0}"); } }
        private static string TXT_TOTAL { get { return ThemeSeasonEvents.Msg(41253, "總完成獎"); } }
        /// <summary>
        /// A plain bullet template that is not localized; BuildAdvanceHint fills it with each
        /// mission's display name.
        /// </summary>
        private const string TXT_HINT_LINE = "・{0}";
        private static string TXT_HINT_TITLE { get { return ThemeSeasonEvents.Msg(41255, "挑戰卡推進"); } }
        private static string TXT_HINT_NONE { get { return ThemeSeasonEvents.Msg(41256, "這場沒有推進任何挑戰卡"); } }

        // DEV
        private const string TXT_DEV_PVP_WIN = "DEV PvP 勝";
        private const string TXT_DEV_PVP_LOSE = "DEV PvP 敗";
        private const string TXT_DEV_BOSS = "DEV 小王 {0}";
        private const string TXT_DEV_BOSS_FAIL = "DEV 小王未達標";
        // 簡單判定：PvP 固定 勝／敗，Boss 寫假結果
        private const string RESULT_WIN = "勝";
        private const string RESULT_LOSE = "敗";

        /// <summary>
        /// Opens this page for the given event; onClose is handed to OpenPage unchanged.
        /// </summary>
        public static void Open(int eventId, System.Action onClose = null)
        {
            OpenPage<CanvasThemeChallengeCard>(ADDRESS, eventId, onClose);
        }

        /// <summary>戰鬥畫面請求服務回來的 CardIds 組提示：無可推進回 null。</summary>
        public static string BuildAdvanceHint(List<int> cardIds)
        {
            // Null or empty input returns null, which callers read as "nothing to show".
            if (cardIds == null || cardIds.Count == 0)
                return null;

            StringBuilder builder = new StringBuilder();
            foreach (int missionId in cardIds)
            {
                // IDs that are not in the mission table are skipped, so [101, 999, 102] with 999
                // unknown gives two bullet lines.
                SeasonMissionClass mission = Utility.Singleton.Singleton<SeasonMissionTable>.Inst.FindByID(missionId);
                if (mission == null)
                    continue;
                // A newline goes only between entries, so the text never ends with a line break.
                if (builder.Length > 0)
                    builder.Append("\n");
                builder.Append(string.Format(TXT_HINT_LINE, ThemeSeasonEvents.MissionName(mission)));
            }
            // If every ID was unknown the builder stays empty, and the method returns null just as
            // it does for empty input.
            return builder.Length > 0 ? builder.ToString() : null;
        }

        public static void ShowAdvanceHint(List<int> cardIds)
        {
            string message = BuildAdvanceHint(cardIds);
            // Forget starts the asynchronous message box without awaiting it, so this method
            // returns right away.
            if (message != null)
                Utility.Singleton.MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().ShowOKWindowResult(TXT_HINT_TITLE, message).Forget();
        }

        protected override void Render()
        {
            SeasonEventClass ev = Utility.Singleton.Singleton<SeasonEventTable>.Inst.FindByID(EventId);
            // A missing event leaves eventName empty, which makes SetHeader fall back to
            // TXT_TITLE.
            string eventName = ev != null ? ThemeSeasonEvents.EventName(ev) : string.Empty;

            List<SeasonMissionClass> cards = new List<SeasonMissionClass>();
            List<SeasonMissionClass> totals = new List<SeasonMissionClass>();
            foreach (SeasonMissionClass mission in Utility.Singleton.Singleton<SeasonMissionTable>.Inst.GetByEvent(EventId))
            {
                // Any mission whose kind is not Card goes into totals, whatever its kind is.
                if (Utility.Singleton.Singleton<SeasonMissionTable>.Inst.GetKind(mission) == SeasonMissionKind.Card)
                    cards.Add(mission);
                else
                    totals.Add(mission);
            }

            int completed = 0;
            for (int idx = 0; idx < cards.Count; idx++)
            {
                SeasonMissionClass card = cards[idx];
                // Completion checks only the card's own progress, not its routes. GetProgress
                // returns zero when there is no record, so a card that needs 3 counts only once
                // its progress is 3 or more.
                if (ThemeSeasonEvents.GetProgress(Reply, card.EVENT_MISSION_ID).Progress >= card.ACHIEVED_QUANTITY)
                    completed++;

                // idx + 1 numbers the cards from 1 in the order GetByEvent returns them.
                AddHeader(string.Format(TXT_CARD, idx + 1));
                AddMission(card);
                // Each card's routes are listed right after the card, under the same header.
                List<SeasonMissionClass> routes = Utility.Singleton.Singleton<SeasonMissionTable>.Inst.GetRoutes(card.EVENT_MISSION_ID);
                foreach (SeasonMissionClass route in routes)
                    AddMission(route);
            }

            // The total-reward header is added only when at least one non-card mission exists.
            if (totals.Count > 0)
            {
                AddHeader(TXT_TOTAL);
                foreach (SeasonMissionClass total in totals)
                    AddMission(total);
            }

            // The three arguments are the title, the info line and a short counter; for example, 2
            // of 5 cards done gives "2／5".
            SetHeader(
                string.IsNullOrEmpty(eventName) ? TXT_TITLE : eventName,
                string.Format(TXT_INFO, completed, cards.Count),
                string.Format("{0}／{1}", completed, cards.Count));
        }

        /// <summary>
        /// add takes a button label and the action to run on click.
        /// </summary>
        protected override void AddDevButtons(System.Action<string, System.Action> add)
        {
            add(TXT_DEV_PVP_WIN, delegate { SimulateBattle(true, RESULT_WIN); });
            add(TXT_DEV_PVP_LOSE, delegate { SimulateBattle(true, RESULT_LOSE); });
            add(string.Format(TXT_DEV_BOSS, "S"), delegate { SimulateBattle(false, "S"); });
            add(string.Format(TXT_DEV_BOSS, "C"), delegate { SimulateBattle(false, "C"); });
            add(TXT_DEV_BOSS_FAIL, delegate { SimulateBattle(false, string.Empty); });
        }

        /// <summary>
        /// isPvp chooses PvP or boss simulation, and result is the win or lose text or a boss rank.
        /// Either the hint or the "nothing advanced" toast is shown, and Reload is called in both
        /// cases.
        /// </summary>
        private void SimulateBattle(bool isPvp, string result)
        {
            string message = BuildAdvanceHint(FakeService.SimulateBattle(isPvp, result));
            if (message != null)
                ShowHint(TXT_HINT_TITLE, message);
            else
                ShowToast(TXT_HINT_NONE);
            Reload();
        }
    }
}
