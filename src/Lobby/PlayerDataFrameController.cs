/*
 * Shows a player's profile card and hides it through its CanvasGroup instead of deactivating the
 * GameObject. Init must run first: it caches the texts, the icon and the copy button under Frame
 * and Frame/Layout, makes the copy button and the background tap work, then hides the card. Show
 * fills the texts from a PlayerDisplayData but does not make the card visible; UpdateIcon does
 * that once the skin sprite has loaded, so the card appears only after its portrait is ready.
 * OnVisibleChanged reports every change of visibility.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.Localization;
using Utility;

namespace Lobby
{
    /// <summary>
    /// All fields are display strings; SetText shows "-" for any that are null.
    /// </summary>
    [Serializable]
    public class PlayerDisplayData
    {
        public string NickName;
        /// <summary>
        /// Account is what the copy button copies, while ID is what is shown in the account label.
        /// </summary>
        public string Account;
        public string ID;
        public string LeagueName;
        public string Points;
        public string Wins;
        public string HighestRank;
        public string TotalBattles;
        public string CollectedSkills;
        public string HighestWinStreak;
        public string MostUsedCharacter;
        public string AchievementPoints;
    }

    public class PlayerDataFrameController : MonoBehaviour
    {
        private const string FRAME_NAME = "Frame";
        private const string LAYOUT_NAME = "Layout";
        private const string PATH_TXT_NICK_NAME = "Name/txt_NickName";
        private const string PATH_TXT_ACCOUNT = "txt_Account";
        private const string PATH_TXT_LEAGUE_NAME = "img_info_League/txt_LeagueName";
        private const string PATH_TXT_POINTS = "img_info_Points/txt_Points";
        private const string PATH_TXT_WINS = "img_info_Wins/txt_Wins";
        private const string PATH_TXT_HIGHEST_RANK = "img_info_HighestRank/txt_HighestRank";
        private const string PATH_TXT_TOTAL_BATTLES = "img_info_TotalBattles/txt_TotalBattles";
        private const string PATH_TXT_COLLECTED_SKILLS = "img_info_CollectedSkills/txt_CollectedSkills";
        private const string PATH_TXT_HIGHEST_WIN_STREAK = "img_info_HighestWinStreak/txt_HighestWinStreak";
        private const string PATH_TXT_MOST_USED_CHARACTER = "img_info_MostUsedCharacter/txt_MostUsedCharacter";
        private const string PATH_TXT_ACHIEVEMENT_POINTS = "img_info_AchievementPoints/txt_AchievementPoints";
        private const string PATH_IMG_USER_ICON = "img_Mask/GameObject/img_UserIcon";
        private const string PATH_BTN_COPY = "btn_Copy";
        private const string PATH_BTN_BACKGROUND = "Img_PlayerDataBG";
        private const string LOC_KEY_COPY_TIP = "457";

        private CanvasGroup _canvasGroup;
        private Text _txtNickName;
        private Text _txtAccount;
        private Text _txtLeagueName;
        private Text _txtPoints;
        private Text _txtWins;
        private Text _txtHighestRank;
        private Text _txtTotalBattles;
        private Text _txtCollectedSkills;
        private Text _txtHighestWinStreak;
        private Text _txtMostUsedCharacter;
        private Text _txtAchievementPoints;
        private Image _imgUserIcon;
        private Button _btnCopy;
        private PlayerDisplayData _playerDisplayData;

        /// <summary>
        /// Raised from SetVisible, including the hide at the end of Init.
        /// </summary>
        public Action<bool> OnVisibleChanged;

        public void Init()
        {
            _canvasGroup = gameObject.GetOrAddComponent<CanvasGroup>();
            Transform frame = transform.Find(FRAME_NAME);

            // When Frame is missing, every reference stays null and no button is wired; SetText
            // then writes nothing.
            if (frame != null)
            {
                Transform layout = frame.Find(LAYOUT_NAME);
                _txtNickName = frame.Find(PATH_TXT_NICK_NAME)?.GetComponent<Text>();
                _txtAccount = frame.Find(PATH_TXT_ACCOUNT)?.GetComponent<Text>();
                _txtLeagueName = layout?.Find(PATH_TXT_LEAGUE_NAME)?.GetComponent<Text>();
                _txtPoints = layout?.Find(PATH_TXT_POINTS)?.GetComponent<Text>();
                _txtWins = layout?.Find(PATH_TXT_WINS)?.GetComponent<Text>();
                _txtHighestRank = layout?.Find(PATH_TXT_HIGHEST_RANK)?.GetComponent<Text>();
                _txtTotalBattles = layout?.Find(PATH_TXT_TOTAL_BATTLES)?.GetComponent<Text>();
                _txtCollectedSkills = layout?.Find(PATH_TXT_COLLECTED_SKILLS)?.GetComponent<Text>();
                _txtHighestWinStreak = layout?.Find(PATH_TXT_HIGHEST_WIN_STREAK)?.GetComponent<Text>();
                _txtMostUsedCharacter = layout?.Find(PATH_TXT_MOST_USED_CHARACTER)?.GetComponent<Text>();
                _txtAchievementPoints = layout?.Find(PATH_TXT_ACHIEVEMENT_POINTS)?.GetComponent<Text>();
                _imgUserIcon = frame.Find(PATH_IMG_USER_ICON)?.GetComponent<Image>();
                _btnCopy = frame.Find(PATH_BTN_COPY)?.GetComponent<Button>();
                if (_btnCopy != null)
                {
                    // Listeners are cleared first so that calling Init again does not add OnCopy
                    // twice.
                    _btnCopy.onClick.RemoveAllListeners();
                    _btnCopy.onClick.AddListener(OnCopy);
                }

                // The background is looked up under this transform, not under Frame.
                var background = transform.Find(PATH_BTN_BACKGROUND)?.gameObject;
                if (background != null)
                {
                    background.GetOrAddComponent<Utility.UI.ClickEventWithSound>().OnClickCall = Hide;
                }
            }

            // Ends hidden, so OnVisibleChanged(false) fires once during Init.
            Hide();
        }

        public void Show(PlayerDisplayData data)
        {
            // A null argument is ignored and the earlier data stays in place.
            if (data == null) return;
            _playerDisplayData = data;
            SetText(_txtNickName, data.NickName);
            // The ID is shown here, not Account.
            SetText(_txtAccount, data.ID);
            SetText(_txtLeagueName, data.LeagueName);
            SetText(_txtPoints, data.Points);
            SetText(_txtWins, data.Wins);
            SetText(_txtHighestRank, data.HighestRank);
            SetText(_txtTotalBattles, data.TotalBattles);
            SetText(_txtCollectedSkills, data.CollectedSkills);
            SetText(_txtHighestWinStreak, data.HighestWinStreak);
            SetText(_txtMostUsedCharacter, data.MostUsedCharacter);
            SetText(_txtAchievementPoints, data.AchievementPoints);
        }

        public void UpdateIcon(int icon)
        {
            // A skin ID of 0 returns without loading anything, and the card's visibility stays as
            // it was.
            int skinID = CharacterTable.Inst.FindSkinByID(icon);
            if (skinID == 0) return;

            // The sprite is fetched by the icon number as a string, and the callback can run after
            // this method returns.
            ResourceService.Inst.GetSkinFullBodySprite($"{icon}", sprite =>
            {
                // Closes the waiting indicator once the sprite has arrived.
                WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                _imgUserIcon.sprite = sprite;
                var characterItem = ResourceService.Inst.GetCharacterItem(skinID);
                if (characterItem != null)
                {
                    // Offsets the portrait by the character's avatar centre; without a character
                    // item the earlier position stays.
                    _imgUserIcon.GetComponent<RectTransform>().localPosition = new Vector3(characterItem.AvatarCenterX, characterItem.AvatarCenterY, 0);
                }

                _imgUserIcon.color = Color.white;
                // The card is made visible only here, after the icon is set.
                SetVisible(true);
            });
        }

        public void Hide()
        {
            SetVisible(false);
        }

        private void OnCopy()
        {
            TipEvent.Trigger(TipEventType.Fade, LocalizationMGR.Inst.GetLocalizedString(LOC_KEY_COPY_TIP));
            GUIUtility.systemCopyBuffer = _playerDisplayData.Account;
        }

        private void SetVisible(bool visible)
        {
            // Alpha 0 alone would still take clicks, so interactable and blocksRaycasts are turned
            // off together with it.
            _canvasGroup.alpha = visible ? 1f : 0f;
            _canvasGroup.interactable = visible;
            _canvasGroup.blocksRaycasts = visible;
            OnVisibleChanged?.Invoke(visible);
        }

        private void SetText(Text label, string value)
        {
            if (label != null)
            {
                // A null value shows "-"; an empty string stays empty.
                label.text = value ?? "-";
            }
        }
    }
}
