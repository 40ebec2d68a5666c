/*
 * Drives one mode button in the lobby mode list: ConfigureCell stores a CardGameInfo and repaints
 * the button, and a tap runs the entry checks before handing the data to the registered detail
 * callback. Selection is not kept per cell. RefreshSelect compares the cell's match type with the
 * game type held in CacheData, then RefreshLock dims ranking cells whose room condition is not
 * open. OnClick repeats the lock test and, for RANKING_10 only, also checks the server season
 * window, the character count and the points-mode score, showing a fading tip and stopping at the
 * first check that fails.
 */
using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using PolyAndCode.UI;
using Utility;
using Utility.Other;
using Utility.Extensions;
using Utility.UI;
using Utility.Singleton;
using Utility.Localization;


namespace Lobby
{
    public class ModeTypeItem : MonoBehaviour, ICell
    {
        private const string LOCALIZATION_KEY_POINTS_MODE = "337";
        private const string LOCALIZATION_KEY_RANKING_MODE = "338";
        private const string LOCALIZATION_KEY_RANKING_TIME_INVALID = "399";

        [SerializeField] private Image _imgButton;
        [SerializeField] private Text _txtButton;
        [SerializeField] private Sprite _sprOptionIdle;
        [SerializeField] private Sprite _sprOptionPoints;
        [SerializeField] private Sprite _sprOptionRank;
        [SerializeField] private Image _imgIcon;
        [SerializeField] private int _type;
        [SerializeField] private Shadow _txtOutline;
        [SerializeField] GameObject _imgRedPoint;
        [SerializeField] private GameObject _objLock;

        /// <summary>
        /// Set by RegisterEvent and invoked from OnClick with this cell's data and transform; a
        /// null callback is skipped by the null-conditional call.
        /// </summary>
        Action<CardGameInfo, Transform> _showDetailCallback;
        /// <summary>
        /// Assigned by ConfigureCell; RefreshSelect and OnClick read MatchType from it, so
        /// ConfigureCell must run before either of them.
        /// </summary>
        CardGameInfo _cardGameInfo = null;

        private bool _isSelect;

        private static readonly Color TextColorOn = Color.white;
        private static readonly Color TextColorOff = new Color32(53, 53, 53, 255);
        private static readonly Color ImageColorLocked = new Color(0.2f, 0.2f, 0.2f, 1f);
        private static readonly Color TextColorLocked = Color.gray;

        #region LifeCycle
        /// <summary>
        /// Called by the scroll source each time a pooled cell is bound, before ConfigureCell.
        /// </summary>
        public void Initialize()
        {
            transform.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClick;
        }

        public void RefreshSelect()
        {
            //選定的cell已經標記在CacheData者
            _isSelect = CacheData.Inst.GetCardGameType() == _cardGameInfo.MatchType;

            _txtButton.color = _isSelect ? TextColorOn : TextColorOff;

            // The shadow is optional in the prefab; when present it is shown only on the selected
            // cell.
            if (_txtOutline != null)
                _txtOutline.enabled = _isSelect;

            // Match types other than the three listed leave the sprite and label unchanged.
            switch (_cardGameInfo.MatchType)
            {
                case CardGameModeType.POINTS:
                    _imgButton.sprite = _isSelect == true ? _sprOptionPoints : _sprOptionIdle;
                    _txtButton.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LOCALIZATION_KEY_POINTS_MODE); // 空域輪次
                    break;

                case CardGameModeType.RANKING_4:
                case CardGameModeType.RANKING_10:
                    _imgButton.sprite = _isSelect == true ? _sprOptionRank : _sprOptionIdle;
                    _txtButton.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LOCALIZATION_KEY_RANKING_MODE);// 排名輪次
                    break;
            }

            // Runs last so that a locked cell's gray text overrides the on/off text color set
            // above.
            RefreshLock();
        }

        public void SetIcon(Sprite icon)
        {
            if (_imgIcon == null) return;

            _imgIcon.sprite = icon;
            // A null sprite hides the icon instead of leaving a blank Image showing.
            _imgIcon.enabled = icon != null;
        }

        public void SetRankPrizeRedPoint(bool hasRankPrize)
        {
            if (_imgRedPoint == null) return;

            // The red point appears only when a prize is pending and this cell is a ranking mode;
            // with no data bound it stays hidden.
            bool isRankMode = _cardGameInfo != null &&
                              (_cardGameInfo.MatchType == CardGameModeType.RANKING_10 ||
                               _cardGameInfo.MatchType == CardGameModeType.RANKING_4);
            _imgRedPoint.SetActive(hasRankPrize && isRankMode);
        }
        #endregion
        #region ICell interface
        public void ConfigureCell(CardGameInfo contactInfo, int cellIndex)
        {
            _cardGameInfo = contactInfo;

            RefreshSelect();
        }

        public void RegisterEvent(Action<CardGameInfo, Transform> detail)
        {
            _showDetailCallback = detail;
        }
        #endregion

        /// <summary>
        /// Falls back to POINTS until ConfigureCell has supplied data.
        /// </summary>
        public int MatchType => _cardGameInfo == null ? CardGameModeType.POINTS : _cardGameInfo.MatchType;

        /// <summary>
        /// Goes through the same checks as a tap, so a guided selection can still be refused with a
        /// tip.
        /// </summary>
        public void SelectByGuide()
        {
            OnClick();
        }

        #region private method 
        private void RefreshLock()
        {
            bool isLocked = IsRankLocked();

            Color imageColor = isLocked ? ImageColorLocked : Color.white;
            _imgButton.color = imageColor;
            if (_imgIcon != null)
                _imgIcon.color = imageColor;

            if (isLocked)
                _txtButton.color = TextColorLocked;

            if (_objLock != null)
                _objLock.SetActive(isLocked);
        }

        private bool IsRankLocked()
        {
            if (_cardGameInfo == null) return false;
            if (_cardGameInfo.MatchType != CardGameModeType.RANKING_10 &&
                _cardGameInfo.MatchType != CardGameModeType.RANKING_4) return false;
            // After 尚未設定時以 Before 為準
            var canEnter = CacheData.Inst.SystemConditionInfo_After ?? CacheData.Inst.SystemConditionInfo_Before;
            // No condition info at all counts as locked; otherwise a false CardRoomType5 locks
            // both ranking modes.
            return canEnter == null || canEnter.CardRoomType5 == false;
        }

        private int GetRankMinScore()
        {
            // Any missing link in the chain yields 0.
            return CacheData.Inst.SelfInfo?.SystemCondition?.GroupRank?.GameScore ?? 0;
        }

        private void OnClick()
        {
            // A locked ranking cell only shows a tip formatted with the minimum score and never
            // reaches the callback.
            if (IsRankLocked())
            {
                TipEvent.Trigger(TipEventType.Fade, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedStringFormat("7212", GetRankMinScore()));
                return;
            }

            if (CacheData.Inst.GetCardGameType() == _cardGameInfo.MatchType)
                return; // 已經是選定的項目時，即使不重複triggering event也不back to lobby.

            if (_cardGameInfo.MatchType == CardGameModeType.RANKING_10)
            {
                // 改走共用時間表，避免 CacheData.SeasonID 與本地演算不同步（如跨賽季邊界）導致兩支入口判斷結果相左
                var serverTime = MonoSingleton<GeneralServiceLocator>.Inst.GetService<Public.Tools.ServerTimeStamp>().GetTimeStamp();
                // Syncing first makes CacheData.SeasonID agree with the server time before the
                // season row is looked up.
                LobbyFightSettingActor.SyncSeasonWithServerTime(serverTime);
                var seasonData = RankTable.Inst.FindDataBySeason(CacheData.Inst.SeasonID);
                // If there is no row for the season, the click ends with no tip.
                if (seasonData == null) return;
                long seasonStart = seasonData.START_TIME;
                long seasonEnd = seasonData.END_TIME;
                // The window is half-open: a server time equal to START_TIME is in season, one
                // equal to END_TIME is already out.
                if (serverTime < seasonStart || serverTime >= seasonEnd)
                {
                    TipEvent.Trigger(TipEventType.Fade, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LOCALIZATION_KEY_RANKING_TIME_INVALID));
                    return;
                }
                int characterNeeded = CacheData.Inst.SelfInfo?.SystemCondition?.GroupRank?.Characters ?? 0;
                int scoreNeeded = GetRankMinScore();
                if (CacheData.Inst.CharacterListInfo.Characters.Count < characterNeeded)
                {
                    TipEvent.Trigger(TipEventType.Fade, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedStringFormat("7211", characterNeeded));
                    return;
                }
                // Takes the score of the first POINTS entry and stays 0 if the list has none, so
                // any positive requirement then fails. For example, needing 500 with a POINTS
                // score of 300 shows the tip formatted with 500.
                int pointScore = 0;
                foreach (var info in CacheData.Inst.CardGameListInfo.List)
                    if (info.MatchType == CardGameModeType.POINTS) { pointScore = info.GameScore; break; }
                if (pointScore < scoreNeeded)
                {
                    TipEvent.Trigger(TipEventType.Fade, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedStringFormat("7212", scoreNeeded));
                    return;
                }
                _showDetailCallback?.Invoke(_cardGameInfo, transform);
                return;
            }

            // Points mode and RANKING_4 skip the season, character and score checks.
            _showDetailCallback?.Invoke(_cardGameInfo, transform);
        }
        #endregion
    }
}
