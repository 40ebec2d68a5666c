/*
 * Drives one recyclable row of the blacklist list. Initialize binds child objects and click
 * handlers once, SetData stores a FriendInfo after Reset clears the previous one, and Refresh
 * writes the name, block time and avatar. In normal mode the row shows an unblock button that
 * raises Cancel and sends a blacklist delete for the account. In manage mode that button is hidden
 * and a select toggle appears; clicks flip the selection and report it through SelectChanged.
 * Selection visuals depend on both the selected flag and whether the toggle is currently visible.
 */
using UnityEngine;
using UnityEngine.UI;
using Utility.UI;
using PolyAndCode.UI;
using System;
using Utility.Extensions;

namespace Lobby
{
    public class ReviewItem : MonoBehaviour, ICell, ISelectableFriendCell
    {
        public System.Action<FriendInfo> Cancel;
        public System.Action<FriendInfo, bool> SelectChanged;
        private Image _imgIcon;
        private Sprite _defaultIconSprite;
        private Text _txtName;
        private Text _txtTime;
        private GameObject _btnCancelGo;
        private GameObject _btnSelect;
        private GameObject _imgChoice;
        private Image _imgIsUnSelect;
        private FriendInfo _friendInfo;
        private bool _isSelected;
        Text txt_Cancel;

        GameObject _imgBGSelected;
        
        /// <summary>
        /// Horizontal shift applied to the info block in manage mode so it clears the select
        /// toggle; leaving manage mode puts it back at 0.
        /// </summary>
        private const float ManageInfoOffsetX = 58f;

        private RectTransform _rtInfo;

        protected readonly System.Collections.Generic.Dictionary<string, GameObject> RootTransformCache = new System.Collections.Generic.Dictionary<string, GameObject>();
        
        private static string TxtUnblock => Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString("8230");
        /// <summary>
        /// 黑名單列表「封鎖時間」文字格式（key 8445）。
        /// </summary>
        private static string TxtBlockedAtFormat => Utility.FallbackText.Get(
            "8445",
            "於 {0} 封鎖",
            "于 {0} 封锁",
            "Blocked {0}");
        /// <summary>
        /// Must run before SetData, Reset or Refresh, since those dereference the fields set here.
        /// </summary>
        public void Initialize(UnityEngine.UI.LoopScrollRect parentScrollRect)
        {
            txt_Cancel = Utility.Other.Utilities.Select(RootTransformCache, transform, "txt_Cancel").GetOrAddComponent<Text>();
            _imgIcon = Utility.Other.Utilities.Select(RootTransformCache, transform, "img_Icon").GetOrAddComponent<Image>();
            // The prefab's sprite is kept so Reset can restore it when a recycled row gets a
            // friend whose avatar is not loaded.
            _defaultIconSprite = _imgIcon.sprite;
            _txtName = Utility.Other.Utilities.Select(RootTransformCache, transform, "txt_Name").GetOrAddComponent<Text>();
            _txtTime = Utility.Other.Utilities.Select(RootTransformCache, transform, "txt_time").GetOrAddComponent<Text>();
            Utility.Other.Utilities.Select(RootTransformCache, transform, "btn_Icon").GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnDetail;
            _btnCancelGo = Utility.Other.Utilities.Select(RootTransformCache, transform, "btn_Cancel");
            _btnCancelGo.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnCancel;
            _btnSelect = Utility.Other.Utilities.Select(RootTransformCache, transform, "btn_Select");
            _imgBGSelected = Utility.Other.Utilities.Select(RootTransformCache, transform, "img_BGSelected");
            _rtInfo = Utility.Other.Utilities.Select(RootTransformCache, transform, "obj_Info").GetComponent<RectTransform>();
            _imgChoice = Utility.Other.Utilities.Select(RootTransformCache, transform, "img_choice");
            _imgIsUnSelect = Utility.Other.Utilities.Select(RootTransformCache, transform, "img_IsUnSelect")?.GetOrAddComponent<Image>();
            if (_btnSelect != null)
            {
                _btnSelect.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnSelect;
            }
            SetSelectState(false, false);
        }

        public void SetData(FriendInfo info)
        {
            txt_Cancel.text = TxtUnblock;
            // Reset clears the previous friend and selection before the new one is stored; nothing
            // is displayed until Refresh is called.
            Reset();
            _friendInfo = info;
        }

        public void Refresh()
        {
            if (_friendInfo != null)
            {
                UpdateIcon(_friendInfo.Icon);
                _txtName.text = _friendInfo.NickName;
                if (_txtTime != null)
                {
                    _txtTime.text = FormatBlockTimeText(_friendInfo.CreateTime);
                }
            }
        }

        /// <summary>
        /// 封鎖時間：毫秒時間戳（CreateTime）轉本地時區後格式化為 yyyy/MM/dd，
        /// 並套上多語系 key 8445 的「於 {封鎖時間} 封鎖」字串。
        /// CreateTime ≤ 0 顯示「-」。
        /// </summary>
        private static string FormatBlockTimeText(long createTimeMs)
        {
            if (createTimeMs <= 0)
            {
                return "-";
            }

            string blockTime = DateTimeOffset
                .FromUnixTimeMilliseconds(createTimeMs)
                .ToLocalTime()
                .ToString("yyyy/MM/dd");
            return string.Format(TxtBlockedAtFormat, blockTime);
        }

        public void Reset()
        {
            _btnCancelGo.gameObject.SetActive(true);
            _friendInfo = null;
            _imgIcon.sprite = _defaultIconSprite;
            SetSelectState(false, false);
        }

        public void SetManageMode(bool isManage)
        {
            // In manage mode the unblock button is swapped for the select toggle; leaving manage
            // mode also clears the stored selected flag through SetSelectState(false, false).
            _btnCancelGo.gameObject.SetActive(!isManage);
            if (_btnSelect != null)
            {
                _btnSelect.SetActive(isManage);
            }
            if (_rtInfo != null)
            {
                _rtInfo.anchoredPosition = new Vector2(isManage ? ManageInfoOffsetX : 0f, 0f);
            }
            if (isManage)
            {
                // Keeps the current flag and only makes the toggle visuals visible.
                SetSelectState(_isSelected, true);
            }
            else
            {
                SetSelectState(false, false);
            }
        }

        public void SetSelectionState(bool isSelected)
        {
            // Toggle visibility is taken from btn_Select's active state, so SetManageMode must
            // have run first for the visuals to appear; without btn_Select the flag is stored but
            // nothing is shown.
            bool showToggle = _btnSelect != null && _btnSelect.activeSelf;
            SetSelectState(isSelected, showToggle);
        }

        private void UpdateIcon(int icon)
        {
            // A skin lookup result of 0 skips loading and leaves whatever sprite the image has,
            // which after SetData is the default.
            if (Utility.Singleton.Singleton<Utility.CharacterTable>.Inst.FindSkinByID(icon) == 0)
            {
                return;
            }
            // The load completes through a callback; capturing the current FriendInfo lets it drop
            // the sprite if the row was reset or given another friend in the meantime.
            var boundInfo = _friendInfo;
            Utility.Singleton.Singleton<Utility.ResourceService>.Inst
                .GetAvatarSprite(icon.ToString(), (Sprite sprite) =>
                {
                    if (_friendInfo != boundInfo || sprite == null || _imgIcon == null)
                    {
                        return;
                    }
                    _imgIcon.sprite = sprite;
                });
        }

        private void OnCancel()
        {
            if (_friendInfo == null)
            {
                return;
            }
            // Listeners are notified before the blacklist delete request is sent for the account.
            Cancel?.Invoke(_friendInfo);
            Utility.Singleton.Singleton<Utility.ClientSend>.Inst.BlacklistDelete(_friendInfo.Account);
        }

        private void OnDetail()
        {
            if (_friendInfo == null)
            {
                return;
            }
            Utility.Singleton.Singleton<Utility.ClientSend>.Inst.ResultStatistics(
                _friendInfo.Account,
                0,
                "FriendDetail");
        }

        private void OnSelect()
        {
            if (_friendInfo == null)
            {
                return;
            }
            // The flag is flipped first, so SelectChanged receives the new state.
            SetSelectState(!_isSelected, true);
            SelectChanged?.Invoke(_friendInfo, _isSelected);
        }

        private void SetSelectState(bool isSelected, bool showToggle)
        {
            // The flag is stored even when the toggle is hidden. Choice and selected background
            // show only when visible and selected, the unselected marker only when visible and not
            // selected, so with showToggle false all three are hidden.
            _isSelected = isSelected;
            if (_imgChoice != null)
            {
                _imgChoice.SetActive(showToggle && _isSelected);
            }
            if (_imgIsUnSelect != null)
            {
                _imgIsUnSelect.gameObject.SetActive(showToggle && !_isSelected);
            }
            if (_imgBGSelected != null)
            {
                _imgBGSelected.SetActive(showToggle && _isSelected);
            }
        }
    }
}
