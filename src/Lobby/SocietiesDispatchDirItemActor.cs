using System;
using UnityEngine;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.Localization;
using Utility.UI;

namespace Lobby
{
    /// <summary>
    /// 派遣方向列表的單一方向卡。同一個 cell 物件可能被重用顯示不同方向，因此刷新邏輯必須完全讀取
    /// 當次傳入的 data，避免上一個方向的狀態（推薦 Tag）殘留到下一個方向。點擊事件綁在 cell 本體上，
    /// 以當次的 Direction 呼叫 onClick。
    /// </summary>
    public class SocietiesDispatchDirItemActor : MonoBehaviour
    {
        // Bg：整張卡片 Image；依 direction 換 sprite（_dirSprites）。
        [SerializeField]
        private Image _imgBg;
        // 方向插圖 Image。
        [SerializeField]
        private Image _imgChar;
        // 方向名稱（課後工讀 / 活動籌備 / 體能訓練）。
        [SerializeField]
        private Text _txtDirName;
        // 預估資源（例：社團經費 +260）。
        [SerializeField]
        private Text _txtResource;
        // 推薦 Tag：Object。
        [SerializeField]
        private GameObject _recommendTag;
        // 推薦 Tag 底下的 Text，首次使用時快取，文字由多語系 key 31313 填入。
        private Text _txtRecommendTag;       // cached
        /// <summary>
        /// Set before the lookup, so a missing Text is not searched for again.
        /// </summary>
        private bool _recommendTagCached;    // 惰性快取旗標（GetComponentInChildren 只取一次）
        // 方向圖 sprite 陣列（索引 direction-1），Inspector 指定。
        [SerializeField]
        private Sprite[] _dirSprites;
        private const string LocKeyRecommendTag = "31313";

        public int Direction { get; private set; }

        /// <summary>以當次傳入的 dir/recommended/onClick 設定方向卡。
        /// onClick 接收當次的 Direction。</summary>
        public void ConfigureCard(
            SocietiesDispatchDir dir,
            bool recommended,
            Action<int> onClick)
        {
            if (dir == null)
            {
                gameObject.SetActive(false);
                return;
            }

            gameObject.SetActive(true);
            Direction = dir.Direction;

            SetText(_txtDirName, SocietiesDispatchDefine.DirectionNameOf(dir));
            SetText(_txtResource, SocietiesDispatchDefine.ResourceLabelOf(dir));

            // 推薦狀態。
            SetActive(_recommendTag, recommended);
            if (recommended)
            {
                ApplyRecommendTagText();
            }

            // 方向圖：依 direction 換 sprite；無對應 sprite 時保留原圖。
            if (_imgBg != null)
            {
                // Direction 1 maps to index 0. Direction 0 or an out-of-range direction gives
                // null.
                var dirSprite = SpriteOf(_dirSprites, dir.Direction);
                if (dirSprite != null)
                {
                    // With no matching sprite, a reused card keeps the sprite of the previous
                    // direction.
                    _imgBg.sprite = dirSprite;
                }
            }

            // 方向插圖：沒有 sprite 時關掉 Image，避免顯示空白方塊。
            if (_imgChar != null)
            {
                // The sprite is never changed here, so this depends only on the sprite already on
                // the Image.
                _imgChar.enabled = _imgChar.sprite != null;
            }

            // 點擊事件綁在 cell 本體（非子物件），同角色卡的做法。
            var clickButton = gameObject.GetOrAddComponent<ClickEventWithSound>();
            clickButton.SoundType = SoundType.ButtonClick;
            // Copied to a local so the closure invokes this call's direction.
            int dirCapture = dir.Direction;
            clickButton.OnClickCall = () => onClick?.Invoke(dirCapture);
        }

        /// <summary>推薦 Tag 的文字：快取 Tag 底下的 Text，填入語系 key 31313 的文字。</summary>
        private void ApplyRecommendTagText()
        {
            if (!_recommendTagCached)
            {
                _recommendTagCached = true;
                _txtRecommendTag = _recommendTag != null ? _recommendTag.GetComponentInChildren<Text>(true) : null;
            }
            SetText(_txtRecommendTag, Utility.Singleton.MonoSingleton<LocalizationMGR>.Inst
                .GetLocalizedString(LocKeyRecommendTag));
        }

        /// <summary>依 direction 取 sprite 陣列的對應元素；陣列為 null 或越界時回傳 null。</summary>
        public static Sprite SpriteOf(Sprite[] sprites, int direction)
        {
            // Shifts the 1-based direction to an array index. DirectionNone (0) becomes -1 and
            // returns null.
            int index = direction - 1;
            if (sprites == null || index < 0 || index >= sprites.Length)
            {
                return null;
            }
            return sprites[index];
        }

        private static void SetText(Text target, string value)
        {
            if (target != null)
            {
                target.text = value;
            }
        }

        private static void SetActive(GameObject target, bool active)
        {
            if (target != null)
            {
                target.SetActive(active);
            }
        }
    }
}
