/*
 * Renders one row of the club battle-report list inside a recycled scroll view. Initialize wires
 * the replay button to OnClickReplay. ConfigureCell stores the report in _info, repaints the card,
 * texts, role badge, mode chip, result chip and replay button, and then starts the avatar load. A
 * replay click passes whatever _info currently holds to OnReplayCall. Avatar loading is
 * asynchronous, so each ConfigureCell bumps _iconRequestId, and a callback that arrives after the
 * cell has been reused for another row is dropped.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Lobby
{
    /// <summary>
    /// 社團戰報清單 item actor。
    /// ConfigureCell 只切換顯示文字與 sprite，不動態建立 / 刪除 UI 物件。
    /// 頭像走 ResourceService 非同步回填，cell 被回收時以 token 防止舊請求蓋掉。
    /// </summary>
    public class SocietiesReportItemActor : MonoBehaviour, PolyAndCode.UI.ICell
    {
        /// <summary>
        /// All view references come from the prefab, and every Apply method null-checks them. A
        /// missing reference only skips that part of the row.
        /// </summary>
        [SerializeField] private Image _imgCard = null;
        [SerializeField] private Image _imgIcon = null;
        [SerializeField] private Image _imgRoleBadge = null;
        [SerializeField] private Text _txtRoleBadge = null;
        [SerializeField] private Text _txtSharer = null;
        [SerializeField] private Image _imgModeChip = null;
        [SerializeField] private Text _txtMode = null;
        [SerializeField] private Text _txtTime = null;
        [SerializeField] private Image _imgResultChip = null;
        [SerializeField] private Text _txtResult = null;
        [SerializeField] private Text _txtCharacters = null;
        [SerializeField] private Image _imgReplayBtn = null;
        [SerializeField] private Text _txtReplay = null;
        [SerializeField] private Button _btnReplay = null;
        [SerializeField] private Text _txtExpired = null;

        /// <summary>
        /// Assigned by the list initializer before each bind. It receives _info when replay is
        /// clicked, and when it is null the click does nothing.
        /// </summary>
        public Action<SocietiesReportInfo> OnReplayCall = null;

        private SocietiesReportInfo _info = null;
        /// <summary>
        /// An ApplyIcon callback applies its sprite only if the id it captured still equals this
        /// value.
        /// </summary>
        private int _iconRequestId = 0;                                 // 頭像請求 token
        private Sprite _defaultIcon = null;                             // 預設頭像（prefab 上原 sprite）
        /// <summary>
        /// On the first ApplyIcon, _defaultIcon is taken from the prefab image before any loaded
        /// avatar can replace it. This flag stops later calls from capturing a loaded avatar as the
        /// default.
        /// </summary>
        private bool _defaultIconCached = false;

        /// <summary>
        /// The win and lose pairs are chosen in ApplyResultChip. The mode, replay and card colours
        /// are constant and are reapplied on every configure, so a reused cell never keeps another
        /// row's tint.
        /// </summary>
        private static readonly Color ChipWinBg = new Color32(197, 228, 213, 255);
        private static readonly Color ChipWinTxt = new Color32(31, 92, 76, 255);
        private static readonly Color ChipLoseBg = new Color32(241, 211, 218, 255);
        private static readonly Color ChipLoseTxt = new Color32(142, 58, 80, 255);
        private static readonly Color ChipModeBg = new Color32(211, 230, 238, 255);
        private static readonly Color ChipModeTxt = new Color32(53, 53, 53, 255);
        private static readonly Color BtnReplayBg = Color.white;
        private static readonly Color BtnReplayTxt = new Color32(53, 53, 53, 255);
        private static readonly Color CardNormal = Color.white;

        // 以 SocietiesRole 數值為下標，超出範圍取最後一色；角色字樣維持暗棕。
        private static readonly Color32[] RoleColors = new Color32[]
        {
            new Color32(255, 255, 255, 255),
            new Color32(255, 255, 255, 255),
            new Color32(255, 255, 255, 255),
            new Color32(255, 255, 255, 255),
        };
        /// <summary>
        /// Used for the badge text of every role, whatever colour the badge image gets.
        /// </summary>
        private static readonly Color RoleTextDark = new Color32(103, 85, 47, 255);

        /// <summary>
        /// These are looked up on each access, so a language change shows up on the next
        /// ConfigureCell. The second argument is used when no localized text exists.
        /// </summary>
        private static string TxtWin => SocietiesReviewDefine.Localized("31951", "勝利");
        private static string TxtLose => SocietiesReviewDefine.Localized("31952", "落敗");
        private static string TxtReplay => SocietiesReviewDefine.Localized("31953", "回放");

        #region ICell Implementation

        /// <summary>
        /// The bind callback calls this before every ConfigureCell. RemoveAllListeners runs first
        /// so repeated calls do not stack handlers, and one click fires OnClickReplay once.
        /// </summary>
        public void Initialize(LoopScrollRect parentScrollRect)
        {
            if (_btnReplay == null) return;
            _btnReplay.onClick.RemoveAllListeners();
            _btnReplay.onClick.AddListener(OnClickReplay);
        }

        public void ConfigureCell(SocietiesReportInfo info, int cellIndex)
        {
            // _info is stored before the null check. A null report clears the replay target but
            // leaves the previous visuals on screen.
            _info = info;
            if (info == null) return;

            if (_imgCard != null) _imgCard.color = CardNormal;
            if (_txtSharer != null) _txtSharer.text = info.SharerNick;
            if (_txtTime != null) _txtTime.text = info.TimeLabel;
            if (_txtCharacters != null) _txtCharacters.text = SocietiesReportDefine.CharacterListLabel(info.SharerCharacterIDs);

            ApplyRoleBadge(info.SharerRoleEnum);
            ApplyModeChip(info.IsThreeVsThree);
            ApplyResultChip(info.IsWin);
            ApplyReplayButton();
            // The icon comes last because it resets the sprite synchronously and then may start an
            // async load.
            ApplyIcon(info.SharePlayerID);
        }
        #endregion

        #region Cell UI

        private void ApplyRoleBadge(SocietiesRole role)
        {
            // The role value indexes RoleColors. Values past the end take the last colour and
            // negative values take the first; for example, with four entries a role value of 7
            // clamps to index 3.
            int index = Mathf.Clamp((int)role, 0, RoleColors.Length - 1);
            // Unknown hides only the badge image. The badge text is still set below.
            bool visible = role != SocietiesRole.Unknown;

            if (_imgRoleBadge != null)
            {
                _imgRoleBadge.gameObject.SetActive(visible);
                _imgRoleBadge.color = RoleColors[index];
            }
            if (_txtRoleBadge != null)
            {
                _txtRoleBadge.text = SocietiesMemberInfo.RoleToText(role);
                _txtRoleBadge.color = RoleTextDark;
            }
        }

        private void ApplyModeChip(bool isThreeVsThree)
        {
            if (_imgModeChip != null) _imgModeChip.color = ChipModeBg;
            if (_txtMode == null) return;

            _txtMode.text = SocietiesReportDefine.ModeLabel(isThreeVsThree);
            _txtMode.color = ChipModeTxt;
        }

        private void ApplyResultChip(bool isWin)
        {
            // isWin picks both the background and the text colour: true gives the win pair and
            // false the lose pair. There is no third state.
            if (_imgResultChip != null) _imgResultChip.color = isWin ? ChipWinBg : ChipLoseBg;
            if (_txtResult == null) return;

            _txtResult.text = isWin ? TxtWin : TxtLose;
            _txtResult.color = isWin ? ChipWinTxt : ChipLoseTxt;
        }

        private void ApplyReplayButton()
        {
            if (_imgReplayBtn != null) _imgReplayBtn.color = BtnReplayBg;
            if (_txtReplay != null)
            {
                _txtReplay.text = TxtReplay;
                _txtReplay.color = BtnReplayTxt;
            }
            // The expired label is hidden on every configure, so each row shows its replay text.
            if (_txtExpired != null) _txtExpired.gameObject.SetActive(false);
        }

        /// <summary>頭像：先顯示 prefab 預設頭像（cell 回收不殘留舊圖），有 icon 編號再以 ResourceService 非同步回填，token 比對丟棄過期回填</summary>
        private void ApplyIcon(long sharePlayerID)
        {
            // With no icon image there is no request, and the token is not bumped.
            if (_imgIcon == null) return;

            if (!_defaultIconCached)
            {
                _defaultIcon = _imgIcon.sprite;
                _defaultIconCached = true;
            }
            // The default is restored before any lookup, so a recycled cell never shows the
            // previous row's avatar while a new one loads or when none exists.
            _imgIcon.sprite = _defaultIcon;

            // The token is bumped before the member lookup, so a row with no member or no icon
            // still cancels a load in flight for the previous row. Example: row A starts request
            // 1, the cell is reused for row B and the token becomes 2, and A's callback sees 1 !=
            // 2 and is ignored.
            int requestId = ++_iconRequestId;
            var member = SocietiesMemberCache.Find(sharePlayerID);
            if (member == null) return;
            // AvatarUrl takes priority over the numeric Icon. An Icon of 0 or less counts as none
            // and leaves the default sprite.
            string iconToken = !string.IsNullOrEmpty(member.AvatarUrl) ? member.AvatarUrl
                : (member.Icon > 0 ? member.Icon.ToString() : null);
            if (string.IsNullOrEmpty(iconToken)) return;

            Utility.Singleton.Singleton<Utility.ResourceService>.Inst.GetAvatarSprite(iconToken, (sprite) =>
            {
                // this == null uses Unity's destroyed-object check, so a callback after the cell
                // is destroyed exits without touching it.
                if (this == null || _imgIcon == null) return;
                if (requestId != _iconRequestId) return;   // cell 已被回收重用：丟棄過期回填
                // A null sprite keeps the default avatar.
                if (sprite != null) _imgIcon.sprite = sprite;
            });
        }
        #endregion

        #region UI Events

        private void OnClickReplay()
        {
            // A click before any ConfigureCell, or after a null report, is ignored.
            if (_info == null) return;

            OnReplayCall?.Invoke(_info);
        }
        #endregion
    }
}
