/*
 * Resolves a player's avatar into a rank row's flag slot. It first resets the flag display with a
 * silhouette tint and checks that the icon ID maps to a skin in the character table. It then
 * fetches the sprite asynchronously and assigns it only if the target image still exists and the
 * optional isCurrent check still passes.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>
    /// 排行玩家列/本人軸的圖像解析共用物件（立繪->頭像->個人頭像）
    /// 先鎖資料庫有此系列才向下解析此時先鎖上剪影外框隊徽欄先清空
    /// </summary>
    public static class SocietiesRankAvatar
    {
        // 玩家頭像剪影色（鎖上剪影色 落/上/來源）
        private static readonly Color PlayerIcon = new Color32(0xC8, 0xCC, 0xD6, 0xFF);

        /// <summary>套玩家圖至隊徽欄/玩家列案例 與本人軸</summary>
        /// <param name="flag">編成隊徽顯示元件</param>
        /// <param name="image">玩家圖顯示欄</param>
        /// <param name="icon">資料中玩家玩家圖編號</param>
        /// <param name="isCurrent">非同步結果返回時此欄位是否仍綁同一列供行重用者</param>
        public static void Apply(SocietiesFlagImage flag, Image image, int icon, Func<bool> isCurrent = null)
        {
            flag?.Clear(PlayerIcon);
            if (image == null || icon <= 0) return;
            // An icon with no matching skin keeps the silhouette and requests no sprite.
            if (CharacterTable.Inst.FindSkinByID(icon) == 0) return;
            ResourceService.Inst.GetAvatarSprite(string.Format("{0}", icon), sprite =>
            {
                if (image == null || sprite == null) return;
                // 頭像解析非同步返回時 此欄位可能已被快速捲動重用 塞圖會把別列改成自己的臉
                if (isCurrent != null && !isCurrent()) return;
                image.sprite = sprite;
                // White shows the fetched sprite in its own colours instead of the earlier
                // silhouette tint.
                image.color = Color.white;
            });
        }

    }
}
