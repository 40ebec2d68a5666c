/*
 * Shows a club flag on one Image with an optional Text, preferring the atlas sprite and falling
 * back to the colour-and-glyph placeholder from SocietiesFlagDefine. Bind must come first; it
 * records the image's current sprite as the placeholder and clears the remembered sprite name.
 * Apply skips the work when the same sprite name is already on the image, while Clear and the
 * placeholder fallback empty that name so the next Apply fetches again.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Lobby
{
    /// <summary>
    /// 社團旗幟顯示輔助元件。
    /// 有圖就顯示共享圖集裡的 club_flag_{n} sprite，atlas 未備妥時退回「底色＋漢字」幾何佔位。
    /// 已貼上的 sprite 名記在元件上，再貼同名不重打 SpriteAtlas.GetSprite。</summary>
public class SocietiesFlagImage
{
    private Image _image;
    private Text _glyph;

    /// <summary>Bind 抓進來的預設 sprite；Clear 與佔位時清回這張而非 null。</summary>
    private UnityEngine.Sprite _placeholder;

    /// <summary>目前貼上的 sprite 名稱；空字串＝未貼或已清掉，套用新旗時才重打 atlas。</summary>
    private string _appliedName = string.Empty;

    public void Bind(UnityEngine.UI.Image image, UnityEngine.UI.Text glyph)
        {
            _image = image;
            _glyph = glyph;
            // The sprite set on the image at bind time becomes the one Clear and the fallback
            // restore.
            _placeholder = image != null ? image.sprite : null;
            _appliedName = string.Empty;
        }

        /// <summary>社團旗換了就套（同旗不重打 atlas）。</summary>
        public void Apply(int index)
        {
            if (_image == null)
            {
                // With no image, only the glyph text and its colour can show the flag.
                if (_glyph != null) SocietiesFlagDefine.Apply(null, _glyph, index);
                return;
            }
            string name = SocietiesFlagDefine.SpriteNameOf(index);
            // Indices that wrap to the same badge give the same name, so with Count 20, applying
            // 23 after 3 does nothing.
            if (_appliedName == name) return;
            Sprite sprite = SocietiesFlagDefine.GetSprite(index);
            if (sprite == null)
            {
                ApplyPlaceholder(index, name);
                return;
            }
            _appliedName = name;
            _image.sprite = sprite;
            // White shows the sprite in its own colours, undoing any placeholder background
            // colour.
            _image.color = Color.white;
            // 有圖時清掉佔位字。
            if (_glyph != null) _glyph.text = string.Empty;
        }

        /// <summary>復位成預設 sprite＋指定底色、無字。</summary>
        public void Clear(Color tint)
        {
            _appliedName = string.Empty;
            if (_image != null)
            {
                _image.sprite = _placeholder;
                _image.color = tint;
            }
            if (_glyph != null) _glyph.text = string.Empty;
        }

        private void ApplyPlaceholder(int index, string spriteName)
        {
            // The name stays empty so a later Apply retries the atlas, which may have become
            // available by then.
            _appliedName = string.Empty;
            if (_image != null)
            {
                // 沒圖只能退幾何佔位：還原預設 sprite，再套底色＋漢字。
                _image.sprite = _placeholder;
            }
            // Sets the image colour and the glyph text and colour from the index.
            SocietiesFlagDefine.Apply(_image, _glyph, index);
        }
}
}
