/*
 * List cell for a recycling scroll view that shows one skin achievement: the full-body skin sprite
 * as its icon, the skin and character names, and an owned or locked state. ConfigureCell resets
 * the cell, then fills it from an AchieveItemInfo whose missionId is read as the character id and
 * whose content is an item name looked up in ItemTable. The icon sprite arrives asynchronously and
 * is applied only if no newer configure has started on this cell. Clicks on the background or on
 * either state panel pass the row's character id, skin id, skin name and owned flag to the
 * CanvasCharacterFullImage overlay.
 */
using PolyAndCode.UI;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Extensions;
using Utility.Localization;
using Utility.Singleton;
using Utility.UI;

namespace Lobby
{
    /// <summary>
    /// 皮膚成就列表專用 item bind script。
    /// 純顯示：頭像、皮膚名稱、角色名稱、擁有狀態。
    /// 點背景時把角色 ID + 皮膚 ID + 皮膚名稱 + owned flag 交給
    /// CanvasCharacterFullImage，由它全螢幕顯示。
    /// </summary>
    public class SkinAchieveItemActor : MonoBehaviour, ICell
    {
        public Image img_Icon;
        public Text txt_ProgressTitle;   // 皮膚名稱（txt_SkinName）
        public Text txt_CharacterName;   // 角色名稱（txt_CharacterName）
        public GameObject obj_Owned;   // 已擁有狀態節點（obj_Owned）
        public Image img_OwnedLabel;   // 已擁有文字（本地化圖片）
        public GameObject obj_Locked;  // 未擁有狀態節點（obj_Locked）
        public GameObject notReceived; // 未完成
        public GameObject received;    // 已領取

        public GameObject Img_Background;

        /// <summary>
        /// Kept from the last non-null configure so a later click can open the overlay for that
        /// row.
        /// </summary>
        private AchieveItemInfo _info;
        /// <summary>
        /// Incremented on each icon load; pending sprite callbacks from an earlier configuration of
        /// this recycled cell compare against it and drop their result.
        /// </summary>
        private int _currentFullBodyRequestId;
        /// <summary>
        /// Grey tint applied to the icon while the achievement is not completed.
        /// </summary>
        private static readonly Color LockedIconTint = new Color(0.45f, 0.45f, 0.45f, 1f);
        public const string CardKeyOwned = "03_ui_home_txt_collection_pack_status_0080";

        /// <summary>
        /// Per-skin vertical icon adjustments in design pixels, added in ApplyCharacterIconCenter;
        /// skins without an entry use their classic skin's value or 0.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, float> SkinIconOffsetY =
            new System.Collections.Generic.Dictionary<int, float>
            {
                { 100102, -19f },
                { 100201, -108f },
                { 100202, -116f },
                { 100601, -65f },
                { 100801, -144f },
                { 101201, -107f },
                { 101301, -42f },
                { 101401, -78f },
                { 101501, 153f }
            };

        /// <summary>
        /// Binds clicks once per cell; the handler reads _info at click time, so it follows
        /// whichever row the cell currently shows.
        /// </summary>
        public void Initialize(LoopScrollRectBase parentScrollRect)
        {
            // 點背景／右側面板皆可查看該 row 的完整角色圖。
            BindBackgroundClick(Img_Background);
            BindBackgroundClick(received);
            BindBackgroundClick(notReceived);
        }

        private void BindBackgroundClick(GameObject target)
        {
            if (target == null) return;
            target.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnBackgroundClicked;
        }

        public void ConfigureCell(AchieveItemInfo info, int cellIndex)
        {
            // Clears what the previous row left before anything is filled in, since cells are
            // reused.
            Reset();
            if (info == null) return;
            _info = info;

            ApplyTexts(info);
            // 角色名稱來自 missionId（CharacterId）
            ApplyCharacterName(info.missionId);
            // 成就條件 content 解出 skinId，切換角色/皮膚圖
            ApplyCharacterFullBody(info.missionId, info.content);

            // Counts as completed only when a positive target is reached, e.g. 1 of 1 counts but 0
            // of 0 does not; OpenFullCharacterImage uses the same rule for owned.
            bool isCompleted = (info.currentQuantity >= info.achievedQuantity && info.achievedQuantity > 0);
            ApplyStateNodes(isCompleted);
        }

        private void ApplyCharacterFullBody(int characterId, string content)
        {
            if (img_Icon == null) return;

            // 先把舊圖隱藏，避免以前一次顯示殘像。
            if (img_Icon.gameObject.activeSelf) img_Icon.gameObject.SetActive(false);
            img_Icon.sprite = null;

            if (characterId <= 0) return;

            // If content names no item with a usable TARGET_ID, the character's first skin is used
            // so the icon is not left blank.
            if (!TryResolveSkinId(content, out int skinId))
            {
                // 找不到對應皮膚時用角色預設立繪，避免空白。
                CharacterClass classData = CharacterTable.Inst.FindDataByID(characterId);
                if (classData == null || classData.CHARACTERS_SKINS == null || classData.CHARACTERS_SKINS.Count == 0) return;
                skinId = classData.CHARACTERS_SKINS[0];
            }

            ApplyCharacterIconCenter(characterId, skinId);

            // Each call claims a new id before requesting the sprite, so only the latest request
            // on this cell may set the icon.
            int requestId = ++_currentFullBodyRequestId;
            Singleton<ResourceService>.Inst.GetSkinFullBodySprite(skinId.ToString(), (sprite) =>
            {
                // cell 被回收 / requestId 過期就丟棄。
                if (this == null) return;
                if (requestId != _currentFullBodyRequestId) return;
                if (img_Icon == null) return;

                img_Icon.sprite = sprite;
                // A null sprite leaves the icon hidden.
                img_Icon.gameObject.SetActive(sprite != null);
            });
        }

        private void ApplyCharacterIconCenter(int characterId, int skinId)
        {
            if (img_Icon == null) return;

            CharacterItem characterItem = Singleton<ResourceService>.Inst.GetCharacterItem(characterId);
            if (characterItem == null) return;

            // Example: for skin 100201 the icon sits at AvatarCenterY + 40 - 108, i.e. 68 below
            // the avatar center.
            img_Icon.rectTransform.localPosition = new Vector3(
                characterItem.AvatarCenterX,
                characterItem.AvatarCenterY + 40f + GetSkinIconOffsetY(skinId),
                0f);
        }

        /// <summary>
        /// Looks up the skin's own entry first, then its classic skin's entry, and otherwise
        /// returns 0.
        /// </summary>
        private static float GetSkinIconOffsetY(int skinId)
        {
            if (SkinIconOffsetY.TryGetValue(skinId, out float offsetY)) return offsetY;

            // Skin IDs without their own entry fall back to the offset of their classic skin.
            if (ResourceService.TryGetClassicSkinID(skinId, out int classicSkinId)
                && SkinIconOffsetY.TryGetValue(classicSkinId, out offsetY))
            {
                return offsetY;
            }

            return 0f;
        }

        private void ApplyTexts(AchieveItemInfo info)
        {
            if (txt_ProgressTitle == null) return;

            // logMissing is true here so a missing item is logged on configure; the click path
            // passes false.
            txt_ProgressTitle.text = ResolveSkinName(info, logMissing: true);
        }

        private static string ResolveSkinName(AchieveItemInfo info, bool logMissing)
        {
            var itemData = Singleton<ItemTable>.Inst.FindDataByName(info.content);
            if (itemData == null)
            {
                if (logMissing) Debug.LogError("[SkinAchieveItemActor] ItemTable 查無 content:" + info.content);
                return string.Empty;
            }

            return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(itemData.MESSAGE_ID) ?? string.Empty;
        }

        private void ApplyCharacterName(int characterId)
        {
            if (txt_CharacterName == null) return;
            CharacterClass data = CharacterTable.Inst.FindDataByID(characterId);
            txt_CharacterName.text = data == null
                ? string.Empty
                : MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(
                    string.Format("{0}", data.CHARACTERS_NAME_ID)) ?? string.Empty;
        }

        private void ApplyStateNodes(bool isCompleted)
        {
            bool showNotReceived = !isCompleted;
            if (img_Icon != null)
            {
                img_Icon.color = isCompleted ? Color.white : LockedIconTint;
            }

            // The received node is hidden in both states, and notReceived follows the inverse of
            // completion, like obj_Locked.
            if (received != null && received.activeSelf) received.SetActive(false);
            if (notReceived != null && notReceived.activeSelf != showNotReceived) notReceived.SetActive(showNotReceived);

            if (obj_Owned != null && obj_Owned.activeSelf != isCompleted)
                obj_Owned.SetActive(isCompleted);
            if (obj_Locked != null && obj_Locked.activeSelf != showNotReceived)
                obj_Locked.SetActive(showNotReceived);

            if (isCompleted) ApplyOwnedLabel();
        }

        private void ApplyOwnedLabel()
        {
            // The owned label is skipped if the localized asset table is not ready yet.
            if (img_OwnedLabel == null || !MonoSingleton<LocalizationMGR>.Inst.IsAssetTableReady) return;

            // The label is captured in a local and rechecked in the callback, since the image may
            // be destroyed before the sprite arrives.
            Image label = img_OwnedLabel;
            MonoSingleton<LocalizationMGR>.Inst.GetLocalizedAssetAsync<Sprite>(CardKeyOwned, (sprite) =>
            {
                if (label == null || sprite == null) return;
                label.sprite = sprite;
                label.SetNativeSize();
            });
        }

        private void OnBackgroundClicked()
        {
            // A click before any row has been configured does nothing.
            if (_info == null) return;
            OpenFullCharacterImage();
        }

        /// <summary>
        /// Clone 全螢幕角色圖，完成後顯示此 row 的角色／皮膚資訊。
        /// </summary>
        private void OpenFullCharacterImage()
        {
            // Values are computed now so the callback uses this row's data even if the cell is
            // reconfigured before the overlay appears.
            int characterId = _info != null ? _info.missionId : 0;
            int skinId = 0;
            // If no skin id resolves, it stays 0 and the overlay loads no full-body spine; unlike
            // the icon, there is no fallback to the first skin.
            if (_info != null) TryResolveSkinId(_info.content, out skinId);
            string skinName = _info != null ? ResolveSkinName(_info, false) : string.Empty;
            bool owned = _info != null && _info.achievedQuantity > 0 && _info.currentQuantity >= _info.achievedQuantity;

            // The overlay is fetched from the service locator inside the callback given to
            // CloneCharacterFullImage; if none is registered, nothing is shown.
            LobbyCreate.Inst.CloneCharacterFullImage(() =>
            {
                CanvasCharacterFullImage overlay = MonoSingleton<LobbyServiceLocator>.Inst
                    .GetService<CanvasCharacterFullImage>();
                if (overlay == null) return;
                overlay.ShowWithData(characterId, skinId, skinName, owned);
            });
        }

        /// <summary>
        /// 從 ItemTable 依 content 找出對應條目，TARGET_ID 形如 "100101-99901"，
        /// 前段（dash 左側）就是皮膚 ID。
        /// </summary>
        private static bool TryResolveSkinId(string condition, out int skinId)
        {
            // Example: TARGET_ID "100101-99901" has its dash at index 6, giving skin 100101; no
            // dash (-1), a leading dash (0) or a non-numeric prefix fails and leaves skinId 0.
            skinId = 0;
            if (string.IsNullOrEmpty(condition)) return false;

            var item = Singleton<ItemTable>.Inst.FindDataByName(condition);
            if (item == null || string.IsNullOrEmpty(item.TARGET_ID)) return false;

            string targetId = item.TARGET_ID;
            int dashIndex = targetId.IndexOf('-');
            if (dashIndex <= 0) return false;

            return int.TryParse(targetId.Substring(0, dashIndex), out skinId);
        }

        /// <summary>
        /// Returns the cell to a blank, not-completed look: empty texts, a hidden untinted icon,
        /// received hidden and notReceived shown; _info is left as it was.
        /// </summary>
        private void Reset()
        {
            if (txt_ProgressTitle != null) txt_ProgressTitle.text = string.Empty;
            if (txt_CharacterName != null) txt_CharacterName.text = string.Empty;
            if (img_Icon != null)
            {
                img_Icon.sprite = null;
                img_Icon.color = Color.white;
                if (img_Icon.gameObject.activeSelf) img_Icon.gameObject.SetActive(false);
            }
            if (received != null && received.activeSelf) received.SetActive(false);
            if (notReceived != null && !notReceived.activeSelf) notReceived.SetActive(true);
        }
    }
}
