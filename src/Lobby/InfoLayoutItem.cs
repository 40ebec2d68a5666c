/*
 * Fills one row of the profile's statistics scroll list from a ScoreRankStatisticsItem: a mode
 * label, five numeric values and five localized titles. Child Text components are looked up by
 * node name only once and cached. A node that is not found stays null and is skipped when writing.
 * Both Initialize and ConfigureCell trigger that lookup first, so either may be called first.
 */
using System.Collections.Generic;
using Utility;
using UnityEngine.UI;
using PolyAndCode.UI;
using UnityEngine;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;

namespace Lobby
{
    public class InfoLayoutItem : MonoBehaviour, ICell
    {
        private const string TxtTypeNodeName = "txt_type";
        private const string TxtPointsNodeName = "txt_Points";
        private const string TxtWinsNodeName = "txt_Wins";
        private const string TxtBestWinStreakNodeName = "txt_BestWinStreak";
        private const string TxtTotalWinsNodeName = "txt_TotalWins";
        private const string TxtHighestScoreNodeName = "txt_HighestScore";
        private const string TxtPointsTitleNodeName = "txt_PointsTitle";
        private const string TxtWinsTitleNodeName = "txt_WinsTitle";
        private const string TxtBestWinStreakTitleNodeName = "txt_txt_BestWinStreakTitle";
        private const string TxtTotalWinsTitleNodeName = "txt_TotalWinsTitle";
        private const string TxtHighestScoreTitleNodeName = "txt_HighestScoreTitle";
        private Text _txtType;
        private Text _txtPoints;
        private Text _txtWins;
        private Text _txtBestWinStreak;
        private Text _txtTotalWins;
        private Text _txtHighestScore;
        private Text _txtPointsTitle;
        private Text _txtWinsTitle;
        private Text _txtBestWinStreakTitle;
        private Text _txtTotalWinsTitle;
        private Text _txtHighestScoreTitle;
        /// <summary>
        /// Node cache handed to Utilities.Select so repeated lookups on this row reuse found nodes.
        /// </summary>
        private readonly Dictionary<string, GameObject> _cache = new Dictionary<string, GameObject>();
        private bool _isInitialize;

        /// <summary>
        /// Only performs the lookup. The item and scroll rect arguments are not used here.
        /// </summary>
        public void Initialize(ScoreRankStatisticsItem info, LoopScrollRect parentScrollRect)
        {
            EnsureInitialize();
        }

        public void ConfigureCell(ScoreRankStatisticsItem info, int cellIndex)
        {
            EnsureInitialize();
            // A null item leaves whatever this row last displayed untouched.
            if (info == null)
            {
                return;
            }

            if (_txtType != null)
            {
                _txtType.text = GetModeName(info.CardRoomType);
            }
            if (_txtPoints != null)
            {
                _txtPoints.text = $"{info.Score}";
            }
            if (_txtWins != null)
            {
                _txtWins.text = $"{info.Wins}";
            }
            if (_txtBestWinStreak != null)
            {
                _txtBestWinStreak.text = $"{info.HighestWinStreak}";
            }
            if (_txtTotalWins != null)
            {
                _txtTotalWins.text = $"{info.TotalGames}";
            }
            if (_txtHighestScore != null)
            {
                _txtHighestScore.text = $"{info.ScoreMax}";
            }
            // Titles are read from LocalizationMGR on every configure instead of being stored
            // once.
            if (_txtPointsTitle != null)
            {
                _txtPointsTitle.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("470");
            }
            if (_txtWinsTitle != null)
            {
                _txtWinsTitle.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8175");
            }
            if (_txtBestWinStreakTitle != null)
            {
                _txtBestWinStreakTitle.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8177");
            }
            if (_txtTotalWinsTitle != null)
            {
                _txtTotalWinsTitle.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8176");
            }
            if (_txtHighestScoreTitle != null)
            {
                _txtHighestScoreTitle.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8178");
            }
        }

        /// <summary>
        /// The flag is set before the lookups, so they run only once even if some nodes are
        /// missing.
        /// </summary>
        private void EnsureInitialize()
        {
            if (_isInitialize)
            {
                return;
            }

            _isInitialize = true;
            _txtType = FindText(TxtTypeNodeName);
            _txtPoints = FindText(TxtPointsNodeName);
            _txtWins = FindText(TxtWinsNodeName);
            _txtBestWinStreak = FindText(TxtBestWinStreakNodeName);
            _txtTotalWins = FindText(TxtTotalWinsNodeName);
            _txtHighestScore = FindText(TxtHighestScoreNodeName);
            _txtPointsTitle = FindText(TxtPointsTitleNodeName);
            _txtWinsTitle = FindText(TxtWinsTitleNodeName);
            _txtBestWinStreakTitle = FindText(TxtBestWinStreakTitleNodeName);
            _txtTotalWinsTitle = FindText(TxtTotalWinsTitleNodeName);
            _txtHighestScoreTitle = FindText(TxtHighestScoreTitleNodeName);
        }

        /// <summary>
        /// Returns null when the node or its Text component is not found.
        /// </summary>
        private Text FindText(string nodeName)
        {
            var node = Utilities.Select(_cache, this.transform, nodeName);
            return node != null ? node.GetComponent<Text>() : null;
        }

        /// <summary>
        /// Maps 0 to "1v1" and 5 to "3v3". Any other value is shown as its number, e.g. 3 becomes
        /// "3".
        /// </summary>
        private static string GetModeName(int cardRoomType)
        {
            switch (cardRoomType)
            {
                case 0:
                    return "1v1";
                case 5:
                    return "3v3";
                default:
                    return $"{cardRoomType}";
            }
        }
    }
}
