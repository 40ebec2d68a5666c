/*
 * Maps a club badge to a flag index, a sprite name and a placeholder look. A badge ID is the index
 * plus one, and every index goes through Normalize, which wraps it into 0 to Count-1, so
 * out-of-range values still resolve to a flag. GetSprite reads the named sprite from the shared
 * atlas and caches it per index, returning null while the atlas is unavailable. When there is no
 * sprite, Apply paints a placeholder from the colour and glyph tables, choosing light or dark
 * glyph text from the background's brightness.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.U2D;
using UnityEngine.UI;
using Utility;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>社團旗幟（club_summary_v37.html / flag_picker_v37.html）。
    /// 樣式來自 ClubFlagAtlas 裡 club_flag_1..N；index+1 == CLUB_BADGE_ID。
    /// Glyph/BackgroundColor 作為 atlas 尚未備妥時的幾何佔位。</summary>
    public static class SocietiesFlagDefine
    {
        /// <summary>共享 atlas 名。</summary>
        public const string AtlasName = "ClubFlagAtlas";
        /// <summary>atlas 內 sprite 命名 club_flag_{badgeID}（badgeID＝index+1）。</summary>
        private const string SpriteNamePrefix = "club_flag_";

        /// <summary>
        /// Indexed in step with Glyphs; Normalize wraps by Glyphs.Length, so both tables hold the
        /// same 20 entries.
        /// </summary>
        private static readonly Color32[] Backgrounds = new Color32[]
        {
            new Color32(214, 31, 40, 255), new Color32(31, 143, 191, 255), new Color32(255, 212, 0, 255), new Color32(90, 200, 250, 255), new Color32(245, 245, 247, 255),
            new Color32(58, 58, 66, 255), new Color32(154, 107, 255, 255), new Color32(140, 140, 152, 255), new Color32(255, 122, 168, 255), new Color32(46, 204, 113, 255),
            new Color32(138, 90, 43, 255), new Color32(224, 151, 90, 255), new Color32(200, 204, 214, 255), new Color32(74, 111, 165, 255), new Color32(168, 128, 26, 255),
            new Color32(122, 31, 40, 255), new Color32(90, 90, 100, 255), new Color32(31, 95, 143, 255), new Color32(63, 143, 95, 255), new Color32(43, 74, 138, 255),
        };

        private static readonly string[] Glyphs = new string[]
        {
            "焰", "風", "雷", "冰", "光", "影", "星", "鋼", "花", "浪", "岩", "刃", "矢", "盾", "翼", "龍", "狼", "鷹", "蛇", "鯨",
        };

        private static readonly Color DarkGlyph = new Color32(18, 18, 18, 255);
        private static readonly Color LightGlyph = Color.white;

        /// <summary>社團旗幟總數。</summary>
        public static int Count
        {
            get { return Glyphs.Length; }
        }

        /// <summary>依後台 ClubSetting.CLUB_BADGE_COUNT 算出實際可選旗幟數；
        /// 欄位缺省／&lt;=0 或超過 Count 時一律回 Count。</summary>
        public static int OptionCount
        {
            get
            {
                // Null-conditional access means a missing table or setting counts as 0.
                int configured = Singleton<ClubSettingTable>.Inst?.Setting?.CLUB_BADGE_COUNT ?? 0;
                if (configured <= 0) return Count;
                // Example with Count 20: configured 12 gives 12, 0 or -3 gives 20, and 35 gives
                // 20.
                return configured < Count ? configured : Count;
            }
        }

        public static int IndexOf(long badgeId)
        {
            // Badge 1 maps to index 0; badge 0 or below also gives 0, and badge 21 wraps back to
            // index 0.
            return badgeId > 0 ? Normalize((int)(badgeId - 1)) : 0;
        }

        public static long BadgeIdOf(int index)
        {
            // Example: index 19 gives badge 20, index 20 wraps to badge 1, and index -1 gives
            // badge 20.
            return Normalize(index) + 1;
        }

        private static int Normalize(int index)
        {
            // Guards the modulo against a zero count.
            if (Count == 0) return 0;
            int value = index % Count;
            // C# % keeps the sign of the left operand, so -1 % 20 is -1, which is shifted to 19.
            return value < 0 ? value + Count : value;
        }

        /// <summary>atlas 內 sprite 名（club_flag_1..club_flag_N）。</summary>
        public static string SpriteNameOf(int index)
        {
            return SpriteNamePrefix + BadgeIdOf(index);
        }

        /// <summary>取社團旗幟 sprite（共享 atlas）；atlas 還沒備妥或不含該 sprite 時回 null，由呼叫端退回佔位。
        /// 取到的 sprite 會快取。</summary>
        public static Sprite GetSprite(int index)
        {
            int normalized = Normalize(index);
            // A cached entry that has since become null falls through to a fresh atlas lookup.
            if (_spriteCache.TryGetValue(normalized, out Sprite cached) && cached != null) return cached;
            SpriteAtlas atlas = AtlasPreloader.GetAtlas(AtlasName);
            if (atlas == null) return null;
            Sprite sprite = atlas.GetSprite(SpriteNameOf(normalized));
            // Only found sprites are cached, so a missing sprite is looked up again on the next
            // call.
            if (sprite != null) _spriteCache[normalized] = sprite;
            return sprite;
        }

        /// <summary>清空 sprite 快取並銷毀快取中的 sprite（下次 GetSprite 再取新圖）。</summary>
        public static void ClearSpriteCache()
        {
            foreach (Sprite sprite in _spriteCache.Values)
            {
                if (sprite != null) Object.Destroy(sprite);
            }
            _spriteCache.Clear();
        }

        private static readonly Dictionary<int, Sprite> _spriteCache = new Dictionary<int, Sprite>();

        public static Color32 GetBackground(int index)
        {
            return Backgrounds[Normalize(index)];
        }

        public static string GetGlyph(int index)
        {
            return Glyphs[Normalize(index)];
        }

        public static Color GetGlyphColor(int index)
        {
            Color32 background = GetBackground(index);
            // Weighted luminance from 0 to 1. For 214,31,40 it is about 0.34, so the glyph is
            // white; for 255,212,0 it is about 0.79, so the glyph is dark.
            float luminance = (0.299f * background.r + 0.587f * background.g + 0.114f * background.b) / 255f;
            return luminance <= 0.62f ? LightGlyph : DarkGlyph;
        }

        /// <summary>套用幾何佔位樣式：底色＋字。</summary>
        public static void Apply(Image background, Text glyph, int index)
        {
            // Either target may be null; each part is applied on its own.
            if (background != null)
            {
                background.color = GetBackground(index);
            }
            if (glyph != null)
            {
                glyph.text = GetGlyph(index);
                glyph.color = GetGlyphColor(index);
            }
        }
    }
}
