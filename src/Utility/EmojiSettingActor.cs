/*
 * Shows one emoji slot in a settings grid. SetEmojiData stores the entry, dims the icon and shows
 * the lock when the entry is not unlocked, and loads the icon asynchronously. A click plays a
 * sound and passes the entry and this slot to OnEmojiClicked. A version counter lets each clear
 * invalidate pending loads, so a late callback for older data cannot overwrite a newer sprite. The
 * file also defines EmojiSettingEvent, which broadcasts a type and a character ID through
 * EventMGR, and the serializable EmojiSettingClass entry data.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using Utility.Singleton;

namespace Utility
{
    public class EmojiSettingActor : MonoBehaviour
    {
        [SerializeField] private Button _btnEmoji;
        [SerializeField] private Image _imgEmoji;
        [SerializeField] private GameObject _imgSelecting;
        [SerializeField] private GameObject _imgLock;

        // 有解鎖：亮度 100%。未解鎖：亮度約 70%
        private static readonly Color COLOR_OWNED = Color.white;
        private static readonly Color32 COLOR_DIMMED = new Color32(180, 180, 180, 255);

        private EmojiSettingClass _emojiClass;
        private bool _isOwned = false;

        /// <summary>
        /// Incremented on every clear; a load callback applies its sprite only if the counter still
        /// matches the value it captured.
        /// </summary>
        private int _spriteVersion = 0;

        public Action<EmojiSettingClass, EmojiSettingActor> OnEmojiClicked;

        public void InitializeUI()
        {
            InitializeComponents();
            // Reset also clears OnEmojiClicked, so the callback must be assigned after
            // InitializeUI.
            Reset();
        }

        public void SetEmojiData(EmojiSettingClass emojiClass)
        {
            _emojiClass = emojiClass;
            // emojiClass must not be null here; unlike MatchEmojiData, this method has no null
            // check.
            SetOwned(emojiClass.IsUnlock);
            UpdateDisplay();
        }

        public void MatchEmojiData(EmojiSettingClass emojiClass)
        {
            if (_emojiClass == null || emojiClass == null) return;

            // Entries are matched by ItemName. This only ever turns the selection on, so callers
            // clear it with SetSelected(false).
            if (_emojiClass.ItemName == emojiClass.ItemName)
            {
                SetSelected(true);
            }
        }

        public void SetSelected(bool selected)
        {
            if (_imgSelecting != null)
            {
                _imgSelecting.SetActive(selected);
            }
        }

        public void Show()
        {
            gameObject.SetActive(true);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        public void Reset()
        {
            _emojiClass = null;
            _isOwned = false;
            SetSelected(false);
            // Dropping the callback means a reused slot never reports clicks to a previous owner.
            OnEmojiClicked = null;
            ClearEmojiSprite();
        }

        private void InitializeComponents()
        {
            if (_btnEmoji == null)
            {
                _btnEmoji = GetComponent<Button>();
            }

            if (_btnEmoji != null)
            {
                // Removing the old listeners first keeps a repeated InitializeUI from registering
                // OnClick twice.
                _btnEmoji.onClick.RemoveAllListeners();
                _btnEmoji.onClick.AddListener(OnClick);
            }

            if (_imgSelecting != null)
            {
                _imgSelecting.SetActive(false);
            }

            if (_imgLock != null)
            {
                _imgLock.SetActive(false);
            }
        }

        private void SetOwned(bool owned)
        {
            _isOwned = owned;
            // Assumes _imgEmoji is assigned, although UpdateDisplay checks it.
            _imgEmoji.color = _isOwned ? COLOR_OWNED : COLOR_DIMMED;
            UpdateLockStatus();
        }

        private void UpdateDisplay()
        {
            if (_imgEmoji == null) return;

            if (_emojiClass == null)
            {
                ClearEmojiSprite();
                return;
            }

            LoadEmojiSprite();
        }

        private void ClearEmojiSprite()
        {
            // The counter is bumped before the null check, so pending loads are invalidated even
            // when there is no image.
            _spriteVersion++;
            if (_imgEmoji == null) return;

            _imgEmoji.sprite = null;
            // 關閉 Image 避免白方塊顯示；無對應表情圖時就不顯示任何繪製。
            _imgEmoji.enabled = false;
        }

        private void UpdateLockStatus()
        {
            if(_imgLock != null)
            {
                _imgLock.SetActive(!_isOwned);
            }
        }

        private void LoadEmojiSprite()
        {
            ClearEmojiSprite();

            // Two quick calls capture versions 1 and 2; the first callback then sees 1 ≠ 2 and is
            // dropped.
            int version = _spriteVersion;

            Singleton<TextureCacheData>.Inst.LoadData(_emojiClass.Icon, (sprite) =>
            {
                // this == null detects a destroyed object; a null sprite leaves the image disabled
                // as ClearEmojiSprite left it.
                if (this == null || version != _spriteVersion || sprite == null) return;

                _imgEmoji.sprite = sprite;
                _imgEmoji.enabled = true;
            }, true);
        }

        private void OnClick()
        {
            SoundEvent.Trigger(SoundEventType.Play, SceneType.Characters, SoundStateType.None, "select_button", false, false, 0f, 0f, false, null, false, null, true);
            OnEmojiClicked?.Invoke(_emojiClass, this);
        }
    }

    public struct EmojiSettingEvent
    {
        public EmojiSettingEventType Type;
        public int CharacterID;

        /// <summary>
        /// One static instance is reused, and Trigger overwrites both fields on every call, so
        /// CharacterID falls back to 0 when it is omitted.
        /// </summary>
        private static EmojiSettingEvent _event;

        public static void Trigger(EmojiSettingEventType type, int characterID = 0)
        {
            _event.Type = type;
            _event.CharacterID = characterID;
            Event.EventMGR.SendNotify<EmojiSettingEvent>(_event);
        }
    }

    [System.Serializable]
    public class EmojiSettingClass
    {
        public string ItemName;
        public string PrizeType;
        public string TargetID;
        public string Icon;
        public bool IsUnlock;
        public int Price;
        public string PriceUnit;
    }
}
