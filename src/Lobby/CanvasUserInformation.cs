/*
 * Drives the lobby's user card: the nickname, the league name, full-body skin art aligned to the
 * tiara frame, and a character whose movement modules snap into place. InitializeUI caches child
 * components by name. Lobby and Background events then show or hide the canvas, or reread the
 * nickname and icon from CacheData.Inst.SelfInfo. Each ShowCanvas places the character at once and
 * reapplies safe-area side alignment, and each HideCanvas resets the movement modules. Clicking
 * the user frame opens the academy profile or the user profile, and the status button opens the
 * account status canvas.
 */
using System;
using Cysharp.Threading.Tasks;
using Utility;
using Utility.Event;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Lobby
{
    public class CanvasUserInformation : BaseUIController, IEventListener<LobbyEvent>, IEventListener<BackgroundEvent>
    {
        private const string UI_TXT_NICK_NAME = "txt_NickName";
        private const string UI_TXT_COLLEGE_NAME = "txt_CollegeName";
        private const string UI_IMG_ICON = "img_Icon";
        private const string UI_USER_FRAME = "UserFrame";
        private const string UI_BTN_STATUS = "btn_Status";
        private const string UI_IMG_FRAME = "img_Frame";  // Tiara ornament image (UICanvas/img_Frame)
        private const float FRAME_INNER_CENTER_OFFSET_X = -4f; // Shift face center slightly toward the tiara opening.
        private const int NICK_NAME_MIN_FONT_SIZE = 28; // Lobby card nickname never shrinks smaller than this.

        [SerializeField]
        private Character _character;

        [SerializeField]
        private TopUISafeAreaActor _topSafeAreaActor;

        private Text _txtNickName;

        /// <summary>
        /// The authored font size, read in InitializeUI, so every nickname starts shrinking from it
        /// rather than from the last shrunk size.
        /// </summary>
        private int _nickNameFontSize;

        private Text _txtCollegeName;

        private Image _imgIcon;

        // Anchor rects for tiara placement.
        private RectTransform _imgFrameRect;   // UI_IMG_FRAME (optional)
        private RectTransform _userFrameRect;  // UI_USER_FRAME (optional)

        // Cached to re-apply safe-area alignment whenever this canvas is shown.
        private SafeAreaSideAlign[] _sideAligns;

        public void OnEventTrigger(LobbyEvent events)
        {
            switch (events.Type)
            {
                case LobbyEventType.GoTo:
                    // Any GoTo target other than Lobby hides the card.
                    if (events.LobbyTarget == LobbyTarget.Lobby) ShowCanvas();
                    else HideCanvas();
                    break;

                case LobbyEventType.UpdateIcon:
                    UpdateIcon(CacheData.Inst.SelfInfo.Icon);
                    break;

                case LobbyEventType.UpdateNickName:
                    UpdateNickName(CacheData.Inst.SelfInfo.NickName);
                    break;

                case LobbyEventType.ShowLobby:
                    ShowCanvas();
                    break;

                case LobbyEventType.HideLobby:
                    HideCanvas();
                    break;
            }
        }

        public void OnEventTrigger(BackgroundEvent events)
        {
            if (events.Type == BackgroundEventType.OnUISwitch)
            {
                if (events.UISwitch) ShowCanvas();
                else HideCanvas();
            }
        }

        public void SetUserInformation(string nickname, string account, int icon, int iconFrame, int level, int point)
        {
            // Only the nickname and icon arguments are used; the league name is read from
            // CacheData.
            UpdateNickName(nickname);
            UpdateIcon(icon);
            UpdateLeagueName();
        }

        public void UpdateUserInformation()
        {
            UpdateNickName(CacheData.Inst.SelfInfo.NickName);
            UpdateIcon(CacheData.Inst.SelfInfo.Icon);
            UpdateLeagueName();
        }

        public override void ShowCanvas()
        {
            base.ShowCanvas();
            PlaceCharacters();
            ReapplySideAlign();
        }
        public override void HideCanvas()
        {
            base.HideCanvas();
            ResetCharacter();
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();

            _txtNickName = RootTransformCache.Select(transform, UI_TXT_NICK_NAME).GetComponent<Text>();
            _nickNameFontSize = _txtNickName.fontSize;
            _txtNickName.resizeTextForBestFit = false; // We shrink manually but never below NICK_NAME_MIN_FONT_SIZE.
            _txtCollegeName = RootTransformCache.Select(transform, UI_TXT_COLLEGE_NAME).GetComponent<Text>();
            _imgIcon = RootTransformCache.Select(transform, UI_IMG_ICON).GetComponent<Image>();
            // The null-conditional lets img_Frame and UserFrame be absent, leaving these fields
            // null.
            _imgFrameRect = RootTransformCache.Select(transform, UI_IMG_FRAME)?.GetComponent<RectTransform>();
            _userFrameRect = RootTransformCache.Select(transform, UI_USER_FRAME)?.GetComponent<RectTransform>();
            _sideAligns = GetComponentsInChildren<SafeAreaSideAlign>(true);

            _character.Initialization();

            _topSafeAreaActor.ApplyNotchOffsetToUserFrame();
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            RootTransformCache.Select(transform, UI_USER_FRAME).AddComponent<ClickEventWithSound>().OnClickCall = OpenUserInformation;
            RootTransformCache.Select(transform, UI_BTN_STATUS).AddComponent<ClickEventWithSound>().OnClickCall = OpenStatus;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<BackgroundEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<BackgroundEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();

            // Shows the card at start-up, which also places the character and reapplies side
            // alignment.
            ShowCanvas();
        }

        private void PlaceCharacters()
        {
            var _characterMovements = _character.FindModules<CharacterMovement>();
            foreach(CharacterMovement _characterMovement in _characterMovements)
            {
                // With zero duration each movement is applied at once rather than over time.
                _characterMovement.SetDuration(0.0f);
                _characterMovement.DoMovement();
            }
        }

        private void ReapplySideAlign()
        {
            // The array is null until InitializeUI runs, and destroyed entries are skipped.
            if (_sideAligns == null) return;
            for (int i = 0; i < _sideAligns.Length; i++)
            {
                if (_sideAligns[i] != null) _sideAligns[i].Reapply();
            }
        }

        private void ResetCharacter()
        {
            var _characterMovements = _character.FindModules<CharacterMovement>();
            foreach(CharacterMovement _characterMovement in _characterMovements)
            {
                _characterMovement.ResetModule();
            }
        }

        // Long nicknames must fit in one line within the panel,
        // shrinking down to NICK_NAME_MIN_FONT_SIZE and never going tiny.
        private void UpdateNickName(string nickname)
        {
            FitNickName(nickname ?? string.Empty);
        }

        private void FitNickName(string nickname)
        {
            // Room for the nickname is this panel's width.
            float maxWidth = _txtNickName.rectTransform.rect.width;
            _txtNickName.text = nickname;

            // Tries each size from the authored one down to 28 and keeps the first one whose width
            // fits. With an authored size of 36 and a name that fits only at 31, it tries 36
            // through 31 and stops.
            for (int size = _nickNameFontSize; size >= NICK_NAME_MIN_FONT_SIZE; size--)
            {
                _txtNickName.fontSize = size;
                if (_txtNickName.preferredWidth <= maxWidth) return;
            }

            // Still too long at the minimum size: keep one line and ellipsize,
            // reading the same legacy-font widths this panel uses.
            _txtNickName.fontSize = NICK_NAME_MIN_FONT_SIZE;
            _txtNickName.text = LegacyTextSingleLine.Ellipsize(_txtNickName, nickname, maxWidth);
        }

        private void UpdateLeagueName()
        {
            _txtCollegeName.text = CacheData.Inst.SelfInfo.LeagueName;
        }

        private void UpdateIcon(int icon)
        {
            // Stored before the sprite loads so the callback can tell whether a newer icon has
            // replaced this one.
            CacheData.Inst.SelfInfo.Icon = icon;

            // Replace the portrait with the equipped skin's full-body art.
            int skinID = CharacterTable.Inst.FindSkinByID(icon);
            // When FindSkinByID returns 0, the current sprite and position stay unchanged.
            if (skinID != 0)
            {
                ResourceService.Inst.GetSkinFullBodySprite($"{icon}", (sprite) =>
                {
                    // The sprite arrives asynchronously, so the card may already be destroyed or
                    // the sprite missing.
                    if (this == null || _imgIcon == null || sprite == null) return;
                    if (CacheData.Inst.SelfInfo.Icon != icon) return;
                    _imgIcon.sprite = sprite;
                });

                // Shift X so the face sits in the tiara opening.
                var characterItem = ResourceService.Inst.GetCharacterItem(skinID);
                if (characterItem != null)
                {
                    var iconRect = _imgIcon.rectTransform;
                    // Uses the face-aligned X when TryGetFaceAlignedX succeeds, otherwise
                    // AvatarCenterX minus 80, while Y is AvatarCenterY minus 200. For example, the
                    // fallback with centers 30 and 250 places the icon at (-50, 50).
                    float posX = FullBodyHeadTop.TryGetFaceAlignedX(iconRect, _imgFrameRect, icon, FRAME_INNER_CENTER_OFFSET_X, out float facePosX)
                        ? facePosX
                        : characterItem.AvatarCenterX - 80f;
                    iconRect.localPosition = new Vector3(posX, characterItem.AvatarCenterY - 200f, 0f);
                }
            }
        }

        private void OpenUserInformation()
        {
            // With AcademyInfo enabled, the academy profile replaces the user profile, and no
            // waiting indicator or statistics request starts.
            if (AcademyInfo.Enabled)
            {
                CanvasAcademyInfo.OpenFromProfile(null, false);
                return;
            }
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);

            LobbyCreate.Inst.CloneUserProfile(() =>
            {
                // Both statistics requests are for the player's own account and are sent only
                // after the profile UI is cloned.
                ClientSend.Inst.ResultStatistics(CacheData.Inst.SelfInfo.Account, 0, "");
                ClientSend.Inst.ScoreRankStatistics(CacheData.Inst.SelfInfo.Account, 0, "");
            });
        }

        private void OpenStatus()
        {
            LobbyCreate.Inst.CloneAccountStatus(() =>
            {
                AccountStatusEvent.Trigger(AccountStatusEventType.ShowCanvas);
            });
        }
    }
}
