/*
 * Shows one friend's profile card: level and name, account ID, rank score and battle statistics,
 * plus an alliance block that starts hidden. Initialize resolves each child by name once and wires
 * the close and copy buttons. It must run before Set or Reset, because both write through the
 * cached fields. Set always calls Reset first, so any field it skips shows the blank default
 * rather than the previous friend's value. Each statistic goes through a small setter that formats
 * the value into a localized template, and Reset calls those setters with no argument to get the
 * empty form.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Extensions;
using Utility.Other;
using Utility.Localization;
using Utility.UI;

namespace Lobby
{
    public class FriendListPlayerInfoView : MonoBehaviour
    {
        private Text _txtTitlePlayerInfo;
        private Text _txtNamePlayerInfo;
        private Text _txtIDPlayerInfo;
        private Text _txtIntegralPlayerInfo;
        private Text _txtWins;
        private Text _txtHighestRank;
        private Text _txtTotalBattles;
        private Text _txtSkillsCollected;
        private Text _txtHighestWinStreak;
        private Text _txtMostUsedCharacter;
        private Text _txtTitleAlliance;
        private Text _txtUnAlliance;
        private Text _txtNameAlliance;
        private Text _txtIntegralAlliance;

        private Image _imgIconPlayerInfo;
        private Image _imgIconAlliance;

        private GameObject _objAllianceInfo;

        private static string TxtDefaultTitleAlliance => LocalizationMGR.Inst.GetLocalizedString("8133"); // Alliance
        private static string TxtDefaultTitlePlayer => LocalizationMGR.Inst.GetLocalizedString("8134"); // Player ID
        private static string TxtNoAlliance => LocalizationMGR.Inst.GetLocalizedString("8135"); // No Alliance

        /// <summary>
        /// Name-to-GameObject cache passed to Utilities.Select together with this transform, so
        /// every child lookup from this view shares one dictionary.
        /// </summary>
        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();

        public void Initialize()
        {
            _imgIconAlliance = Select("img_IconAlliance").GetOrAddComponent<Image>();
            _imgIconPlayerInfo = Select("img_IconPlayerInfo").GetOrAddComponent<Image>();
            _txtHighestRank = Select("txt_HighestRank").GetOrAddComponent<Text>();
            _txtHighestWinStreak = Select("txt_HighestWinStreak").GetOrAddComponent<Text>();
            _txtIntegralAlliance = Select("txt_IntegralAlliance").GetOrAddComponent<Text>();
            _txtIntegralPlayerInfo = Select("txt_IntegralPlayerInfo").GetOrAddComponent<Text>();
            _txtMostUsedCharacter = Select("txt_MostUsedCharacter").GetOrAddComponent<Text>();
            _txtNameAlliance = Select("txt_NameAlliance").GetOrAddComponent<Text>();
            _txtNamePlayerInfo = Select("txt_NamePlayerInfo").GetOrAddComponent<Text>();
            _txtSkillsCollected = Select("txt_SkillsCollected").GetOrAddComponent<Text>();
            _txtTitleAlliance = Select("txt_TitleAlliance").GetOrAddComponent<Text>();
            _txtUnAlliance = Select("txt_UnAlliance").GetOrAddComponent<Text>();
            _txtTitlePlayerInfo = Select("txt_TitlePlayerInfo").GetOrAddComponent<Text>();
            _txtTotalBattles = Select("txt_TotalBattles").GetOrAddComponent<Text>();
            _txtWins = Select("txt_Wins").GetOrAddComponent<Text>();
            _txtIDPlayerInfo = Select("txt_IDPlayerInfo").GetOrAddComponent<Text>();
            _objAllianceInfo = Select("AllianceInfo");
            Select("btn_Close").GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClose;
            Select("btn_Copy").GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnCopy;
            // Running Reset and then OnClose leaves the card filled with blank defaults and
            // inactive until a caller shows it.
            Reset();
            OnClose();
        }

        public void Set(FriendInfo friendInfo, ResultStatisticsInfo resultStatisticsInfo)
        {
            Reset();
            // A null friend leaves the card exactly as Reset left it, because statistics are only
            // written when the friend record exists.
            if (friendInfo != null)
            {
                // Level and nickname are joined on one line, e.g. level 12 and nickname "Player1"
                // give "Lv.12 Player1", and the result is passed to LegacyTextSingleLine with 32.
                LegacyTextSingleLine.Set(_txtNamePlayerInfo, $"Lv.{friendInfo.Lv} {friendInfo.NickName}", 32);
                // A null account or rank type becomes an empty string so the templates still get a
                // value. Numeric stats are turned into strings by interpolation, e.g. 37 wins
                // becomes "37".
                SetIDPlayer(friendInfo.Account ?? "");
                // Rank score is shown through ScoreFormatter instead of a localized template, so
                // Reset does not clear this field.
                _txtIntegralPlayerInfo.text = ScoreFormatter.Format(resultStatisticsInfo.RankScore);
                SetWins($"{resultStatisticsInfo.Wins}");
                SetHighestRank(resultStatisticsInfo.RankType ?? "");
                SetTotalBattles($"{resultStatisticsInfo.TotalGames}");
                SetSkillsCollected($"{resultStatisticsInfo.HaveSkillCount}");
                SetHighestWinStreak($"{resultStatisticsInfo.HighestWinStreak}");
                SetMostUsedCharacter($"{resultStatisticsInfo.MostUseCharacterID}");
            }
        }

        public void Reset()
        {
            _txtTitleAlliance.text = TxtDefaultTitleAlliance;
            _txtTitlePlayerInfo.text = TxtDefaultTitlePlayer;
            _txtUnAlliance.text = TxtNoAlliance;

            // These calls are the same ones Set makes, but without an argument, so each label
            // shows its localized title with the value part empty.
            SetIDPlayer();
            SetWins();
            SetHighestRank();
            SetTotalBattles();
            SetSkillsCollected();
            SetHighestWinStreak();
            SetMostUsedCharacter();

            // The alliance block is hidden on every reset, and nothing in this class sets it
            // active again.
            _objAllianceInfo.SetActive(false);
        }

        /// <summary>
        /// Deactivates this whole GameObject. It is called both by the close button and at the end
        /// of Initialize.
        /// </summary>
        private void OnClose()
        {
            gameObject.SetActive(false);
        }

        private void OnCopy()
        {
        }

        private GameObject Select(string name) => Utilities.Select(RootTransformCache, transform, name);

        /// <summary>
        /// Each setter formats its value into a localized template by key. The default "" is what
        /// lets Reset reuse them.
        /// </summary>
        private void SetIDPlayer(string id = "") => _txtIDPlayerInfo.text = LocalizationMGR.Inst.GetLocalizedStringFormat("8259", id); // ID
        private void SetWins(string win = "") => _txtWins.text = LocalizationMGR.Inst.GetLocalizedStringFormat("8260", win); // Win
        private void SetHighestRank(string highestRank = "") => _txtHighestRank.text = LocalizationMGR.Inst.GetLocalizedStringFormat("8139", highestRank); // Highest Rank
        private void SetTotalBattles(string totalBattles = "") => _txtTotalBattles.text = LocalizationMGR.Inst.GetLocalizedStringFormat("8140", totalBattles); // Total Battles
        private void SetSkillsCollected(string skillsCollected = "") => _txtSkillsCollected.text = LocalizationMGR.Inst.GetLocalizedStringFormat("8141", skillsCollected); // Skills Collected
        private void SetHighestWinStreak(string highestWinStreak = "") => _txtHighestWinStreak.text = LocalizationMGR.Inst.GetLocalizedStringFormat("8142", highestWinStreak); // Highest Win Streak
        private void SetMostUsedCharacter(string mostUsedCharacter = "") => _txtMostUsedCharacter.text = LocalizationMGR.Inst.GetLocalizedStringFormat("8143", mostUsedCharacter); // Most Used Character
    }
}
