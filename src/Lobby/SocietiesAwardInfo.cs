/*
 * Holds one prize entry (type, target ID, amount, balance after claiming), plus static helpers
 * that work on entries. The helpers build a one-line text from a prize list using localized item
 * names, open the item info panel for a prize, and make a GameObject clickable with a sound and a
 * press-scale effect. Item names and info both come from an ItemTable row found by type and target
 * ID.
 */
using System;
using System.Collections.Generic;
using Utility;
using Utility.UI;
using Utility.Extensions;
using Utility.Singleton;
using UnityEngine;
using UnityEngine.UI;
using Utility.Localization;

namespace Lobby
{

    [Serializable]
    public class SocietiesAwardInfo
    {
        public string PrizeType;
        public string TargetID;
        public long Amount;
        public long After;  // 領取後餘額

        // 把獎勵表列成一行字（物品名稱 ×數量，以「、」串接）
        public static string Label(List<SocietiesAwardInfo> awards)
        {
            // A null or empty list gives an empty string.
            if (awards == null || awards.Count == 0)
                return string.Empty;

            var text = string.Empty;
            for (int i = 0; i < awards.Count; i++)
            {
                var award = awards[i];
                // Null entries are skipped without adding a separator.
                if (award == null)
                    continue;

                if (text.Length > 0)
                    text += "、";

                // Each entry reads "<name> ×<amount>". An unresolved name shows as "#<targetID>".
                text += $"{ItemName(award.PrizeType, award.TargetID)} ×{award.Amount}";
            }

            return text;
        }

        /// <summary>依類型+ID 取道具表名稱：MESSAGE_ID → 當地語言；找不到回 "#ID"</summary>
        public static string ItemName(string prizeType, string targetID)
        {
            // An empty target ID gives an empty name, so Label would print just " ×<amount>" for
            // that entry.
            if(string.IsNullOrEmpty( targetID)) return string.Empty;

            var data = Singleton<ItemTable>.Inst != null ? Singleton<ItemTable>.Inst.FindDataByType(prizeType, targetID) : null;
            if ( data == null || string.IsNullOrEmpty(data.MESSAGE_ID))
                return "#" + targetID;

            // The MESSAGE_ID is resolved through the localization manager; an empty result falls
            // back to "#<targetID>".
            var name = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(data.MESSAGE_ID);
            if (!string.IsNullOrEmpty(name))
                return name;

            // fallback
            return "#" + targetID;
        }

        /// <summary>依獎勵類型 + TargetID 開物品說明面板</summary>
         public static void ShowItemInfo(string prizeType, string targetID, bool hexShardIcon = false) 
        { 
            if (string.IsNullOrEmpty(targetID)) return; 
            // The panel is keyed by the row's ITEM_NAME. With no table, no row or no name, nothing
            // opens and no error is shown.
            var unique = Singleton<ItemTable>.Inst?.FindDataByType(prizeType, targetID)?.ITEM_NAME; 
            if (string.IsNullOrEmpty(unique)) return; 
            Singleton<BaseCreate>.Inst.ShowItemInfo(0, 
            unique,
            null, null, null, false, ItemInfoButtonState.None, hexShardIcon); 
        } 

        /// <summary>開技能說明</summary>
        public static void ShowSkillInfo(long skillID)
        {
            // The skill ID becomes a target ID string, so skills go through the same item-table
            // lookup as other prizes.
            ShowItemInfo("SkillCurrency", SocietiesExchangeDefine.SkillTargetID(skillID));
        }

        // ==================== 商品格點擊說明 ====================
        /// <summary>讓物件可點擊：開 raycast、掛 ClickEventWithSound（按鈕音效）與按壓縮放</summary>
        public static void BindItemInfo(GameObject target, Action onClick)
        {
            if (target == null)
                return;

            // Turns raycasts on so clicks reach the object; an object without a Graphic keeps
            // whatever raycast setup it has.
            var graphic = target.GetComponent<Graphic>();
            if (graphic != null)
                graphic.raycastTarget = true;

            var click = target.GetOrAddComponent<ClickEventWithSound>();
            click.SoundType = Utility.UI.SoundType.ButtonClick;
            // Assigning rather than adding means re-binding a reused cell replaces its handler
            // instead of stacking another one.
            click.OnClickCall = onClick;
            target.GetOrAddComponent<ButtonScaleEffect>();
        }
    }
}
