/*
 * A clickable slot that shows one configured emoji. It holds an EmojiSettingClass, shows that
 * emoji's icon once the texture cache has loaded it, switches a selection highlight on and off,
 * and reports clicks to its owner through OnSlotClicked. Initialize must be called before clicks
 * are handled, because it is where the button listener is attached. SetEmojiID stores the data and
 * updates the image, and Reset goes back to an empty instance with the image hidden.
 */
using UnityEngine;
using UnityEngine.UI;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 已選擇表情物件
    /// </summary>
    public class AlreadySelectedEmojiActor : MonoBehaviour
    {
        [SerializeField]
        private Button _btnSelect;

        [SerializeField]
        private Image _imgEmoji;

        [SerializeField]
        private GameObject _imgSelecting;

        /// <summary>
        /// Starts as an empty instance rather than null, so GetData returns an object even before
        /// SetEmojiID is called.
        /// </summary>
        private EmojiSettingClass _emojiClass = new EmojiSettingClass();

        private bool _hasEmojiSet = false;

        /// <summary>
        /// 當表情格被點擊時的回呼
        /// </summary>
        public System.Action<EmojiSettingClass> OnSlotClicked;

        /// <summary>
        /// 是否為專屬表情
        /// </summary>
        public bool IsExclusive = false;

        /// <summary>
        /// 初始化元件
        /// </summary>
        public void Initialize()
        {
            // Until this runs, the button has no listener and clicks on the slot do nothing.
            InitializeComponents();
        }

        /// <summary>
        /// 取得當前表情陣列
        /// </summary>
        public EmojiSettingClass GetData()
        {
            return _emojiClass;
        }

        /// <summary>
        /// 設置表情陣列
        /// </summary>
        public void SetEmojiID(EmojiSettingClass emojiClass)
        {
            _emojiClass = emojiClass;
            // Data that has an ItemName but an empty Icon still counts as unset for display, so
            // the image is hidden even though _emojiClass keeps the data.
            _hasEmojiSet = emojiClass!=null && !string.IsNullOrEmpty(emojiClass.Icon);
            UpdateDisplay();
        }

        /// <summary>
        /// 設置是否為當前選擇的表情格
        /// </summary>
        public void SetSelected(bool selected)
        {
            if (_imgSelecting != null)
            {
                _imgSelecting.SetActive(selected);
            }
        }

        /// <summary>
        /// 重置表情陣列
        /// </summary>
        public void Reset()
        {
            _emojiClass = new EmojiSettingClass();
            _hasEmojiSet = false;
            _imgEmoji.gameObject.SetActive(false);
            SetSelected(false);
        }

        /// <summary>
        /// 初始化元件
        /// </summary>
        private void InitializeComponents()
        {
            // 如果未設置按鈕，嘗試自動找到
            if (_btnSelect == null)
            {
                _btnSelect = GetComponent<Button>();
            }

            // 添加按鈕點擊事件
            if (_btnSelect != null)
            {
                // Removing the old listeners first means repeated Initialize calls don't stack
                // handlers, so one click raises OnSlotClicked once.
                _btnSelect.onClick.RemoveAllListeners();
                _btnSelect.onClick.AddListener(OnClickSlot);
            }

            // 初始化選擇狀態
            if (_imgSelecting != null)
            {
                _imgSelecting.SetActive(false);
            }
        }

        /// <summary>
        /// 更新顯示
        /// </summary>
        private void UpdateDisplay()
        {

            // 更新表情顯示
            if (_imgEmoji != null)
            {
                if (_hasEmojiSet)
                {
                    LoadEmojiSprite();
                }
                else
                {
                    _imgEmoji.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// 載入表情精靈
        /// </summary>
        private void LoadEmojiSprite()
        {
            // The sprite is assigned and the image turned on only when the cache delivers a
            // result; until then the image keeps its previous state.
            TextureCacheData.Inst.LoadData(_emojiClass.Icon, (result) =>
            {
                _imgEmoji.sprite = result;
                _imgEmoji.gameObject.SetActive(true);
            }, true);
        }

        /// <summary>
        /// 格子點擊事件處理
        /// </summary>
        private void OnClickSlot()
        {
            // 播放按鈕點擊音效
            SoundEvent.Trigger(SoundEventType.RandomPlayClips,
                SceneType.OutGame,
                SoundStateType.Effect,
                "select_button");

            // When no emoji has been set, the handler receives the empty default instance rather
            // than null.
            OnSlotClicked?.Invoke(_emojiClass);
        }
    }
}
