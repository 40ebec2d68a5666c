/*
 * Represents one emoji slot button: it stores the emoji to send, loads its icon, and on click
 * either sends the emoji or, while locked, shows a cooldown tip. Its owner sets the data, the lock
 * state and a send callback; without a callback it sends directly with its serialized index.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 發送表情角色Actor
    /// 管理單個表情按鈕的狀態和顯示
    /// </summary>
    public class SendEmojiActor : MonoBehaviour
    {
        #region Constants
        /// <summary>
        /// Localization key of the cooldown tip text.
        /// </summary>
        private const string LOC_KEY_EMOJI_COOLDOWN = "398";
        /// <summary>
        /// Text in the tip that is replaced by EMOJI_LOCK_DURATION_DISPLAY.
        /// </summary>
        private const string LOC_COOLDOWN_PLACEHOLDER = "N";
        private const string EMOJI_LOCK_DURATION_DISPLAY = "1";
        #endregion

        #region Serialized Fields
        /// <summary>
        /// Sent as the emoji key only when no send callback has been set.
        /// </summary>
        [SerializeField] private string _index;
        [SerializeField] private Image _imgIcon;
        [SerializeField] private Sprite _spriteDefault;
        #endregion

        #region State
        private EmojiData _emojiData;
        private bool _isLock;
        private Action<string> _onSend;
        #endregion

        #region Public Methods
        /// <summary>
        /// 設定表情資料
        /// </summary>
        public void SetData(EmojiData data)
        {
            // Passing null stores no emoji and leaves the current icon as it is.
            _emojiData = data;
            if (_emojiData != null)
            {
                UpdateIcon();
            }
        }

        /// <summary>
        /// 鎖定/解鎖表情
        /// </summary>
        public void Lock(bool lockStatus)
        {
            // Only the flag changes; the button looks the same while locked.
            _isLock = lockStatus;
        }

        /// <summary>
        /// 表情按鈕點擊事件
        /// 發送表情或顯示冷卻提示
        /// </summary>
        public void OnClick()
        {
            if (_isLock)
            {
                string tips = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LOC_KEY_EMOJI_COOLDOWN);
                tips = tips.Replace(LOC_COOLDOWN_PLACEHOLDER, EMOJI_LOCK_DURATION_DISPLAY);
                TipEvent.Trigger(TipEventType.Fade, tips);
            }
            else
            {
                // An empty slot does nothing on click.
                if (_emojiData == null) return;

                if (_onSend != null)
                {
                    _onSend(_emojiData.ItemName);
                }
                else
                {
                    ClientSend.Inst.UserEmoji(_emojiData.ItemName, _index);
                }
            }
        }

        public void SetOnSend(Action<string> onSend) { _onSend = onSend; }
        #endregion

        #region Public Methods - Action
        /// <summary>
        /// 重置表情
        /// </summary>
        public void Reset()
        {
            // Clearing the data also makes any icon load still in flight discard its result.
            _emojiData = null;
            _imgIcon.sprite = _spriteDefault;
        }
        #endregion

        #region Icon Management
        /// <summary>
        /// 異步加載表情圖標
        /// </summary>
        private void UpdateIcon()
        {
            ItemClass itemClass = ItemTable.Inst.FindDataByName(_emojiData.ItemName);
            if (itemClass != null)
            {
                // A null icon path is passed on as an empty string.
                string path = itemClass.ICON ?? "";
                // Captured so the callback can check that this slot still holds the same emoji
                // when the sprite arrives.
                EmojiData requested = _emojiData;
                TextureCacheData.Inst.LoadData(path, delegate (Sprite sprite)
                {
                    // 表情可能在非同步加載返回前已被重設（槽位清除）
                    if (!ReferenceEquals(_emojiData, requested)) return;

                    // 更新圖標顯示
                    _imgIcon.sprite = sprite;
                }, true);
            }
        }
        #endregion
    }

}
