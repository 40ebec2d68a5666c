using UnityEngine;
using UnityEngine.UI;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// Text "sold out" stamp over a store item, used where the sold-out art (drawn with Traditional
    /// Chinese text) does not fit the language: a tilted red label made once under a parent node
    /// and shown at an anchor.
    /// </summary>
    public class StoreSoldOutStamp
    {
        /// <summary>Size and text of a stamp.</summary>
        public struct Style
        {
            public Vector2 Size;
            public int FontSize;
            public float Angle;
        }

        private const int ArtLanguage = 0;
        private static readonly Color StampColor = new Color(0.85f, 0.1f, 0.1f, 1f);

        /// <summary>Whether the art mark can be shown (its text is in the current language).</summary>
        public static bool UseArtMark => Singleton<LocalConfig>.Inst.GetData().Language == ArtLanguage;

        /// <summary>Stamp for wide cells.</summary>
        public static Style Wide => new Style { Size = new Vector2(220f, 64f), FontSize = 34, Angle = -12f };

        /// <summary>Stamp sized after the mark it stands for.</summary>
        public static Style StyleFor(Sprite mark)
        {
            if (mark == null) return Wide;
            var size = mark.rect.size;
            return new Style { Size = size, FontSize = Mathf.Max(12, (int)(size.y * 0.5f)), Angle = -12f };
        }

        private readonly RectTransform _root;
        private readonly Text _text;

        public StoreSoldOutStamp(Transform parent, Font font, Style style)
        {
            var go = new GameObject("SoldOutStamp");
            _root = go.AddComponent<RectTransform>();
            _root.SetParent(parent, false);
            _root.sizeDelta = style.Size;
            _root.localRotation = Quaternion.Euler(0f, 0f, style.Angle);
            _text = go.AddComponent<Text>();
            _text.font = font;
            _text.fontSize = style.FontSize;
            _text.color = StampColor;
            _text.alignment = TextAnchor.MiddleCenter;
            go.SetActive(false);
        }

        /// <summary>Shows the stamp with <paramref name="label"/>, over <paramref name="anchor"/> when given.</summary>
        public void Show(string label, RectTransform anchor = null)
        {
            _text.text = label;
            if (anchor != null) _root.position = anchor.position;
            _root.gameObject.SetActive(true);
        }

        public void Hide()
        {
            _root.gameObject.SetActive(false);
        }
    }
}
