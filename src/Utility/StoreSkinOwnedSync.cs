/*
 * Copies the ID of each skin in a SkinListInfo into a SkinSelectionController's owned set,
 * replacing its contents. A null list or skin collection clears the set, and a null controller
 * does nothing.
 */
using System;
using System.Collections.Generic;

namespace Utility
{
    /// <summary>
    /// 商店已擁有皮膚 ID 的對映。
    /// 將 SkinListInfo 中每個皮膚的 ID 同步給 SkinSelectionController。
    /// </summary>
    public static class StoreSkinOwnedSync
    {
        public static void Sync(SkinListInfo skinListInfo, SkinSelectionController selection)
        {
            if (selection == null)
                return;

            var skins = skinListInfo?.Skins;
            if (skins == null)
            {
                selection.SetOwnedSkins(null);
                return;
            }

            // Duplicate IDs are passed on and collapse in the controller's set.
            var ownedSkinIds = new List<int>(skins.Count);
            for (int i = 0; i < skins.Count; i++)
            {
                ownedSkinIds.Add(skins[i].ID);
            }
            selection.SetOwnedSkins(ownedSkinIds);
        }
    }
}
