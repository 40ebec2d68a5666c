/*
 * Shows a boss art sprite on a bound Image. It loads the sprite by key through the texture cache
 * and falls back to the sprite the Image held when Bind ran. Bind must come first. Apply records
 * the new key before the asynchronous load starts, and the load callback touches the Image only if
 * that key is still current, so an older load that finishes late cannot overwrite a newer one.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>
    /// Boss 藝圖：依 key 載入；沒給 key / 載不到 → 退回 prefab 上原本的圖當佔位。
    /// 只搬版面：把圖放到 image 上。
    /// </summary>
    public class SocietiesBossArt
    {
        private Image _image;
        private Sprite _placeholder;
        private string _key = string.Empty;

        public void Bind(Image image)
        {
            _image = image;
            _placeholder = image != null ? image.sprite : null;
            // Clearing the key makes any load callback started before this Bind see a mismatch and
            // do nothing; the next Apply with any key loads again.
            _key = string.Empty;
        }

        public void Apply(string artKey)
        {
            Apply(artKey, null);
        }

        /// <summary>onApplied：真圖已套上（含同 key 重複呼叫）= true；沿用或退回佔位 = false。</summary>
        public void Apply(string artKey, Action<bool> onApplied)
        {
            if (_image == null)
            {
                onApplied?.Invoke(false);
                return;
            }
            if (string.IsNullOrEmpty(artKey))
            {
                _key = string.Empty;
                SetSprite(_placeholder);
                onApplied?.Invoke(false);
                return;
            }
            if (_key == artKey)
            {
                // With the same key again there is no reload. The result says whether the Image
                // now shows a sprite other than the placeholder; while the first load is still
                // pending, that is whatever sprite was there before.
                onApplied?.Invoke(_image.sprite != null && _image.sprite != _placeholder);
                return;
            }
            _key = artKey;
            Singleton<TextureCacheData>.Inst.LoadData(artKey, (sprite) =>
            {
                if (_image == null)
                {
                    return;
                }
                // 載入期間 key 已換 → 丟掉這張過時圖
                if (_key != artKey)
                {
                    return;
                }
                SetSprite(sprite != null ? sprite : _placeholder);
                onApplied?.Invoke(sprite != null);
            }, true);
        }

        private void SetSprite(Sprite sprite)
        {
            _image.sprite = sprite;
            // A null sprite, when there is no placeholder and the load failed, hides the Image
            // instead of drawing it without a sprite.
            _image.enabled = sprite != null;
        }
    }
}
