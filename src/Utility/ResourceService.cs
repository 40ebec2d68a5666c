/*
 * Serves sprites and character data to UI code. Item, rank and score sprites come from atlases
 * assigned through setters, while skin, avatar and skill images load through cache singletons and
 * are returned by callback. A missing character shard icon falls back to a common quality sprite,
 * and skin full-body and selection images fall back to the skin's classic variant. The SetItemIcon
 * family shows a fallback sprite at once and then swaps in the skin's avatar if it loads. A
 * per-image request number stops an older load from overwriting a newer one.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.U2D;
using UnityEngine.UI;
using Utility.Singleton;

namespace Utility
{
    public class ResourceService : Singleton.Singleton<ResourceService>
    {
        /// <summary>
        /// The last two digits of a skin ID hold its variant serial, and serial 1 marks the classic
        /// variant.
        /// </summary>
        private const int SkinSerialDivisor = 100;
        private const int ClassicSkinSerial = 1;
        private const int MinSkinID = 100000;
        private const string AvatarKeyPrefix = "avatar_";

        [SerializeField] private SpriteAtlas _spriteAtlasItem;
        [SerializeField] private SpriteAtlas _rankAtlas;
        [SerializeField] private SpriteAtlas _scoreAtlas;
        /// <summary>Latest SetItemIcon request per Image so stale async results cannot override it.</summary>
        private readonly Dictionary<int, int> _iconRequests = new Dictionary<int, int>();
        /// <summary>
        /// Each avatar request gets the next number from this counter. Only the number currently
        /// stored for an image in _iconRequests may apply its result.
        /// </summary>
        private int _iconRequestSeq;

        /// <summary>全體角色在 assets，方便撈取物件角色詳細資料</summary>
        public CharacterObject CharacterObject { get; set; }

        public SpriteAtlas spriteAtlas_Item { set => _spriteAtlasItem = value; }
        public SpriteAtlas RankAtlas { set => _rankAtlas = value; }

        public SpriteAtlas ScoreAtlas { set => _scoreAtlas = value; }

        /// <summary>角色碎片圖示找不到時，退回通用品質標圖示。</summary>
        private const string CharacterShardIconPrefix = "system_item_";
        /// <summary>
        /// The part of a shard icon name before the quality suffix must have exactly this many
        /// characters and parse as an integer.
        /// </summary>
        private const int CharacterShardCodeLength = 3;
        private const string CommonShardIconPrefix = "system_item_common_";

        public Sprite GetItem(string itemName)
        {
            if (_spriteAtlasItem == null)
            {
                Debug.LogWarning("[ResourceService] ItemAtlas not loaded");
                return null;
            }

            // The shard fallback runs only when the atlas has no sprite with the given name.
            return _spriteAtlasItem.GetSprite(itemName) ?? GetCharacterShardFallback(itemName);
        }

        private Sprite GetCharacterShardFallback(string itemName)
        {
            if (string.IsNullOrEmpty(itemName) || !itemName.StartsWith(CharacterShardIconPrefix, StringComparison.Ordinal))
            {
                return null;
            }

            // For example, "system_item_012_sr" splits into "012" and "sr", and the sprite
            // "system_item_common_sr" is fetched. Any other suffix or code length returns null.
            string fileName = itemName.Substring(CharacterShardIconPrefix.Length);
            int splitIndex = fileName.IndexOf('_');
            if (splitIndex != CharacterShardCodeLength ||
                !int.TryParse(fileName.Substring(0, splitIndex), out _))
            {
                return null;
            }

            string quality = fileName.Substring(splitIndex + 1);
            if (quality != "r" && quality != "sr" && quality != "ssr")
            {
                return null;
            }

            return _spriteAtlasItem.GetSprite(CommonShardIconPrefix + quality);
        }

        public Sprite GetHexShardIcon(string iconName)
        {
            if (string.IsNullOrEmpty(iconName) || !HexShardIcons.TryGetValue(iconName, out string spriteName))
            {
                return null;
            }
            // Going through GetItem means the atlas-loaded check and its warning also apply here.
            return GetItem(spriteName);
        }

        private static readonly Dictionary<string, string> HexShardIcons = new Dictionary<string, string>
        {
            { "system_item_random_skill_shard_r", CommonShardIconPrefix + "r" },
            { "system_item_random_skill_shard_sr", CommonShardIconPrefix + "sr" },
            { "system_item_random_skill_shard_ssr", CommonShardIconPrefix + "ssr" }
        };

        public Sprite GetItem(string prizeType, string targetID)
        {
            if (_spriteAtlasItem == null)
            {
                return null;
            }

            // A missing table entry or an empty ICON gives null without any atlas lookup.
            string icon = Singleton<ItemTable>.Inst.FindDataByType(prizeType, targetID)?.ICON;
            return string.IsNullOrEmpty(icon) ? null : GetItem(icon);
        }

        public Sprite GetPrize(int prizeID)
        {
            if (_spriteAtlasItem == null)
            {
                return null;
            }

            string icon = Singleton<PrizeTable>.Inst.FindDataByID(prizeID)?.ICON_ID;
            // The atlas is read directly, so prize icons get no shard fallback.
            return string.IsNullOrEmpty(icon) ? null : _spriteAtlasItem.GetSprite(icon);
        }

        /// <summary>設定 image.sprite；若該獎勵為 SkinID，且有對應 Avatar，
        /// 改顯示非同步取得的 Avatar。</summary>
        public void SetItemIcon(Image img, string prizeType, string targetID, Action<bool> done = null)
        {
            if (img == null)
            {
                return;
            }

            Sprite fallback = GetItem(prizeType, targetID);
            // Rewards that are not skins pass 0, so only the fallback sprite is shown.
            int skinID = TryGetSkinID(prizeType, targetID, out int parsedSkinID) ? parsedSkinID : 0;
            SetIconWithSkinAvatar(img, skinID, fallback, done);
        }

        public void SetItemIcon(Image img, ItemClass itemClass, Action<bool> done = null)
        {
            if (img == null)
            {
                return;
            }

            Sprite fallback = string.IsNullOrEmpty(itemClass?.ICON) ? null : GetItem(itemClass.ICON);
            int skinID = itemClass != null && TryGetSkinID(itemClass.PRIZE_TYPE, itemClass.TARGET_ID, out int parsedSkinID)
                ? parsedSkinID
                : 0;
            SetIconWithSkinAvatar(img, skinID, fallback, done);
        }

        public void SetPrizeIcon(Image img, int prizeID, Action<bool> done = null)
        {
            if (img == null)
            {
                return;
            }

            Sprite fallback = GetPrize(prizeID);
            // An avatar is used only when the prize has exactly one setting and that setting is a
            // skin.
            int skinID = FindSingleSkinID(Singleton<PrizeTable>.Inst.FindDataByID(prizeID)?.PRIZE_SETTING);
            SetIconWithSkinAvatar(img, skinID, fallback, done);
        }

        /// <summary>直接以 SkinID 數字表示的場合。</summary>
        public void SetSkinAvatarIcon(Image img, int skinID, Sprite fallback, Action<bool> done = null)
        {
            if (img == null)
            {
                return;
            }

            SetIconWithSkinAvatar(img, skinID, fallback, done);
        }

        public void CancelItemIcon(Image img)
        {
            if (img == null)
            {
                return;
            }

            // Removing the entry makes any pending avatar load for this image discard its result,
            // and that load's done callback is never invoked.
            _iconRequests.Remove(img.GetInstanceID());
        }

        public static bool TryGetSkinID(string prizeType, string targetID, out int skinID)
        {
            skinID = 0;
            if (prizeType != "SkinID" || string.IsNullOrEmpty(targetID))
            {
                return false;
            }

            // Only the text before the first '-' is read; for example, "100102-3" gives 100102.
            // Zero, negative or non-numeric values fail.
            return int.TryParse(targetID.Split('-')[0], out skinID) && skinID > 0;
        }

        public static int FindSingleSkinID(List<PrizeSetting> dataList)
        {
            // Prizes with several items get 0, so the prize icon is not replaced by the avatar of
            // one item.
            if (dataList == null || dataList.Count != 1)
            {
                return 0;
            }
            PrizeSetting setting = dataList[0];
            return setting != null &&
                   TryGetSkinID(setting.PRIZE_TYPE, setting.TARGET_ID, out int skinID)
                ? skinID
                : 0;
        }


        public Sprite GetRankIcon(string iconName)
        {
            if (_rankAtlas == null)
            {
                Debug.LogWarning("[ResourceService] RankAtlas not loaded");
                return null;
            }

            return _rankAtlas.GetSprite(iconName);
        }

        public Sprite GetScoreIcon(string iconName)
        {
            if (_scoreAtlas == null)
            {
                Debug.LogWarning("[ResourceService] ScoreAtlas not loaded");
                return null;
            }

            return _scoreAtlas.GetSprite(iconName);
        }

        public void GetSkillIconByType(string prizeType, string targetID, Action<Sprite> callback)
        {
            if (prizeType != "SkillCurrency")
            {
                // Any other prize type finishes at once with a null sprite.
                callback?.Invoke(null);
                return;
            }

            // The target ID must be a skill ID and a character ID joined by '-'.
            if (!TryParseSkillTarget(targetID, out int skillID, out int characterID))
            {
                Debug.LogError("[ResourceService] Invalid skill target ID: " + targetID);
                callback?.Invoke(null);
                return;
            }

            Singleton.Singleton<SkillTextureCacheData>.Inst.LoadSkillLeftSprite(characterID, skillID, callback);
        }

        public void GetSkillIconByID(int characterID, int skillID, Action<Sprite> callback)
        {
            Singleton.Singleton<SkillTextureCacheData>.Inst.LoadSkillLeftSprite(characterID, skillID, callback);
        }

        /// <summary>將 SkinID 的末兩位換成 01 即為基礎款；本身已是基礎款時回傳 false。</summary>
        public static bool TryGetClassicSkinID(int skinID, out int classicSkinID)
        {
            // Replaces the last two digits with 01: 100102 gives 100101 and returns true, 100101
            // gives itself and returns false, and IDs below 100000 return false. classicSkinID is
            // set even when the method returns false.
            classicSkinID = skinID - (skinID % SkinSerialDivisor) + ClassicSkinSerial;
            return skinID >= MinSkinID && classicSkinID != skinID;
        }

        public void GetSkinFullBodySprite(string skinID, Action<Sprite> cb)
        {
            LoadSkinSpriteWithClassicFallback(skinID, "_FullBody_Sprite", cb);
        }

        public void SetSkinFullBodyPinned(string skinID, bool pinned)
        {
            if (string.IsNullOrEmpty(skinID))
            {
                return;
            }

            // Pins the same keys that GetSkinFullBodySprite may load, so the skin and its classic
            // fallback are pinned or released together.
            Singleton.Singleton<TextureCacheData>.Inst.SetPinned(skinID + "_FullBody_Sprite", pinned);

            if (int.TryParse(skinID, out int id) && TryGetClassicSkinID(id, out int classicID))
            {
                // 與 LoadSkinSpriteWithClassicFallback 相同尾碼拼接
                Singleton.Singleton<TextureCacheData>.Inst.SetPinned(classicID + "_FullBody_Sprite", pinned);
            }
        }

        public void GetSkinIconSprite(int skinID, Action<Sprite> cb)
        {
            LoadSkinSpriteWithClassicFallback(skinID.ToString(), "_selection_Icon", cb);
        }

        public void GetSkinCollectionIconSprite(int skinID, Action<Sprite> cb)
        {
            // Unlike the full-body and selection images, this one has no classic fallback.
            Singleton.Singleton<TextureCacheData>.Inst.LoadData($"{skinID}_collection_Icon", cb, false);
        }

        private void LoadSkinSpriteWithClassicFallback(string skinID, string suffix, Action<Sprite> cb)
        {
            string key = skinID + suffix;
            // Non-numeric IDs and IDs that are already classic load only their own key.
            if (int.TryParse(skinID, out int id) && TryGetClassicSkinID(id, out int classicID))
            {
                Singleton.Singleton<TextureCacheData>.Inst.LoadDataWithFallback(key, classicID + suffix, cb);
                return;
            }

            Singleton.Singleton<TextureCacheData>.Inst.LoadData(key, cb, true);
        }

        public void GetAvatarSprite(string id, Action<Sprite> cb)
        {
            // The wrapping lambda allows cb to be null without a failure.
            Singleton.Singleton<TextureCacheData>.Inst.LoadData(AvatarKeyPrefix + id, (sprite) => cb?.Invoke(sprite), true);
        }

        public void GetCharacterNameColor(int characterID, Action<Color32> callback)
        {
            // Without character data the callback still runs, and receives white.
            if (!(this.CharacterObject?.Data is { } characters))
            {
                callback?.Invoke(Color.white);
                return;
            }
            // The callback always runs synchronously, with the first matching character's colour
            // or with white when none matches.
            foreach (var t in characters)
            {
                if (characterID == t.ID)
                {
                    callback?.Invoke(t.CharacterNameColor);
                    return;
                }
            }

            callback?.Invoke(Color.white);

            return;
        }

        public bool CharacterEnableStatus(int characterID)
        {
            var flag = false;
            if (this.CharacterObject?.Data is { } characters)
            {
                // The loop does not stop at the first match, so with duplicate IDs the last one
                // decides; no match gives false.
                foreach (var t in characters)
                {
                    if (characterID == t.ID)
                    {
                        flag = t.IsEnable;
                    }
                }
            }

            return flag;
        }

        public CharacterItem GetCharacterItem(int id)
        {
            if (this.CharacterObject?.Data == null)
            {
                return null;
            }

            foreach (CharacterItem t in this.CharacterObject.Data)
            {
                if (id == t.ID)
                {
                    return t;
                }
            }

            return null;
        }

        private void SetIconWithSkinAvatar(Image img, int skinID, Sprite fallback, Action<bool> done)
        {
            int imageID = img.GetInstanceID();
            // The fallback is shown at once, so the image has a sprite while the avatar loads and
            // keeps it if the avatar never arrives.
            img.sprite = fallback;
            if (skinID <= 0)
            {
                // Removing the entry also voids any earlier avatar load still pending for this
                // image.
                _iconRequests.Remove(imageID);
                done?.Invoke(false);
                return;
            }

            int requestID = ++_iconRequestSeq;
            // Replaces any older request for the same image. For example, if request 4 is pending
            // when request 5 starts, request 4's result is ignored.
            _iconRequests[imageID] = requestID;
            Singleton.Singleton<TextureCacheData>.Inst.LoadData($"{AvatarKeyPrefix}{skinID}", sprite =>
            {
                // A stale or cancelled result leaves both the image and done untouched.
                if (!_iconRequests.TryGetValue(imageID, out int latestID) || latestID != requestID)
                {
                    return;
                }

                _iconRequests.Remove(imageID);
                // Unity's overloaded null check also catches an Image that was destroyed during
                // the load.
                if (img == null)
                {
                    return;
                }

                // A failed load keeps the fallback sprite, and done reports false.
                if (sprite != null)
                {
                    img.sprite = sprite;
                }

                done?.Invoke(sprite != null);
            }, false);
        }

        private bool TryParseSkillTarget(string targetID, out int skillID, out int characterID)
        {
            skillID = 0;
            characterID = 0;
            // For example, "12-3" gives skill 12 and character 3; any parts after the second are
            // ignored.
            string[] parts = targetID.Split('-');
            if (parts.Length < 2)
            {
                return false;
            }

            return int.TryParse(parts[0], out skillID) && int.TryParse(parts[1], out characterID);
        }
    }
}
