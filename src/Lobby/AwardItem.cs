/*
 * Shows one reward cell: each SetReward call clears the previous icon, writes the "xN" count,
 * looks the name up in ItemTable and starts an asynchronous icon load through ResourceService.
 * Skill-currency items get their sprite through a callback that is dropped if the cell has been
 * reassigned since. Other items let ResourceService fill the Image directly, then OnSkinIconLoaded
 * toggles visibility. Initialize must run once to wire the click, which opens item info for the
 * last assigned name.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Extensions;
using Utility.Singleton;
using Utility.UI;

namespace Lobby
{
    /// <summary>
    /// 商品內容物單格：依道具名稱載入圖示並顯示「xN」數量；
    /// 已獲得時圖示與數字改為灰色，點擊開啟道具資訊。
    /// </summary>
    public class AwardItem : MonoBehaviour
    {
        [SerializeField] private Image img_Icon;
        [SerializeField] private Text txt_Count;

        /// <summary>已獲得項圖示色（#666666）。</summary>
        private static readonly Color ObtainedIconTint = new Color(0.4f, 0.4f, 0.4f, 1f);
        /// <summary>已獲得項數量字色（#999999）。</summary>
        private static readonly Color ObtainedTextTint = new Color(0.6f, 0.6f, 0.6f, 1f);

        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();

        /// <summary>
        /// Name from the latest SetReward; the click handler reads it and stale skill-icon
        /// callbacks compare against it.
        /// </summary>
        private string _currentName;

        /// <summary>
        /// Before the first SetReward, a click passes a null name, because _currentName is still
        /// unset.
        /// </summary>
        public void Initialize()
        {
            InitializeUI();
        }

        public void SetReward(string name, string count, bool isObtained)
        {
            _currentName = name;
            // Clearing first cancels any pending load for this Image and hides it, so a reused
            // cell never shows the previous reward's icon while the new one loads.
            SetIcon(null);
            // Example: count "3" gives "x3"; a null or empty count gives empty text instead of a
            // bare "x".
            txt_Count.text = string.IsNullOrEmpty(count) ? string.Empty : "x" + count;

            var item = Singleton<ItemTable>.Inst.FindDataByName(name);
            if (item != null)
            {
                if (item.PRIZE_TYPE == "SkillCurrency")
                {
                    // 技能類型圖示；比對名稱，避免格子換資料後被舊的非同步回呼覆蓋。
                    Singleton<ResourceService>.Inst.GetSkillIconByType(
                        item.PRIZE_TYPE,
                        item.TARGET_ID,
                        sprite =>
                        {
                            // this == null is Unity's destroyed-object check. The name comparison
                            // drops the callback when, say, reward A was assigned and then B
                            // before A's sprite arrived.
                            if (this == null || _currentName != name)
                            {
                                return;
                            }

                            SetIcon(sprite);
                        });
                }
                else
                {
                    // 依道具類別非同步設置圖示。
                    Singleton<ResourceService>.Inst.SetItemIcon(img_Icon, item.PRIZE_TYPE, item.TARGET_ID, OnSkinIconLoaded);
                    // sprite 為 null 時停用 Icon 顯示，不顯示空框。
                    img_Icon.enabled = img_Icon.sprite != null;
                }
            }
            else
            {
                // An unknown name keeps the icon hidden from the earlier SetIcon(null); the count
                // and tint are still applied.
                Debug.LogWarning($"[AwardItem] ItemTable 查無道具 ITEM_NAME={name}，只顯示數量不顯示圖示");
            }

            // 已獲得：圖示 #666666、數字 #999999；未獲得：白色。
            img_Icon.color = isObtained ? ObtainedIconTint : Color.white;
            txt_Count.color = isObtained ? ObtainedTextTint : Color.white;
        }

        private void InitializeUI()
        {
            // GetOrAdd reuses existing components on repeat calls, and assigning OnClickCall
            // replaces the handler rather than stacking another.
            gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickAward;
            gameObject.GetOrAddComponent<ButtonScaleEffect>();
        }

        private void OnClickAward()
        {
            Singleton<BaseCreate>.Inst.ShowItemInfo(0, _currentName);
        }

        private void SetIcon(Sprite sprite)
        {
            if (img_Icon == null)
            {
                return;
            }

            // 先取消進行中的圖示載入，避免舊回呼殘留的 sprite 覆蓋新圖示。
            Singleton<ResourceService>.Inst.CancelItemIcon(img_Icon);
            img_Icon.sprite = sprite;
            img_Icon.enabled = sprite != null;
        }

        // 設置 Sprite 後才啟用 Icon，避免顯示空框。
        private void OnSkinIconLoaded(bool isAvatar)
        {
            if (img_Icon != null)
            {
                img_Icon.enabled = img_Icon.sprite != null;
            }
        }
    }
}
