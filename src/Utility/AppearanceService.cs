/*
 * Builds the victory-pose and match-effect lists, reports which item a character has equipped, and
 * sends equip requests through ClientSend. Both lists start with an owned ID 0 default entry,
 * followed by ItemTable entries. Ownership for each entry is read from ItemTool when GetItems
 * runs, so it reflects whatever has been loaded by then. Equipped state comes from the character
 * list cached in CacheData. When AppearanceFakeServer is enabled, its test match effects are added
 * to the list and their equipped state is kept locally, while the server only ever receives a real
 * ID or 0.
 */
using System.Collections.Generic;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 勝利動作 / 對戰特效：項目清單、佩戴狀態與佩戴請求
    /// </summary>
    public static class AppearanceService
    {
        private const string AnimWin = "2p_win";
        private const string AnimWinLoop = "2p_win_loop";
        private const string PreviewTarget = "2p";
        private const string UnequipVictoryPoseID = "0";

        /// <summary>是否為需要 Server 的外觀分類。</summary>
        public static bool IsServerTab(AppearanceTab tab)
        {
            // Only these two tabs have equipped state; for every other tab GetEquippedId returns 0
            // and Equip returns false.
            return tab == AppearanceTab.VictoryPose || tab == AppearanceTab.MatchEffect;
        }

        /// <summary>向伺服器索取已擁有的勝利動作與對戰特效。</summary>
        public static void RequestOwnedList()
        {
            ClientSend send = Singleton<ClientSend>.Inst;
            // Both prize types are requested in one call.
            send.GetCollectList(new List<string>(new string[] {
                "VictoryPoseID", "MatchEffectID"
            }), "");
        }

        public static List<AppearanceItemData> GetItems(AppearanceTab tab, int characterId)
        {
            switch (tab)
            {
                case AppearanceTab.VictoryPose:
                    return GetVictoryPoseItems(characterId);
                case AppearanceTab.MatchEffect:
                    return GetMatchEffectItems();
                default:
                    // Unknown tabs get an empty list rather than null, so callers can iterate
                    // without a check.
                    return new List<AppearanceItemData>();
            }
        }

        /// <summary>已佩戴項目 ID（0 = 未佩戴／預設）。</summary>
        public static int GetEquippedId(AppearanceTab tab, int characterId)
        {
            if (!IsServerTab(tab))
            {
                return 0;
            }

            CharacterDataInfo character = FindCharacter(characterId);
            // A character missing from the cache reads as unequipped instead of failing.
            if (character == null)
            {
                return 0;
            }

            if (tab == AppearanceTab.MatchEffect)
            {
                // Equip sends 0 to the server for a test effect, so a server value of 0 is the
                // only case where the locally stored test effect can show; any nonzero server
                // value wins.
                if (character.MatchEffectID == 0 && AppearanceFakeServer.IsEnabled)
                {
                    return AppearanceFakeServer.GetEquippedMatchEffect(characterId);
                }
                return character.MatchEffectID;
            }

            // The default pose target maps to 0, so it matches the ID 0 entry at the head of
            // GetVictoryPoseItems.
            if (ItemTable.IsDefaultVictoryPoseTarget(character.VictoryPoseID))
            {
                return 0;
            }

            return QUAMEDOR.VictoryPoseIdConverter.ParsePoseId(character.VictoryPoseID);
        }

        /// <summary>佩戴項目；itemId == 0 表示解除／返回預設。</summary>
        public static bool Equip(AppearanceTab tab, int characterId, int itemId)
        {
            switch (tab)
            {
                case AppearanceTab.VictoryPose:
                {
                    // Item 5 on character 12 sends "5-12"; item 0 sends "0" to unequip. The method
                    // returns true as soon as the request is sent, without waiting for a reply.
                    string target = itemId == 0 ? UnequipVictoryPoseID : string.Format("{0}-{1}", itemId, characterId);
                    Singleton<ClientSend>.Inst.SetVictoryPose(characterId, target);
                    return true;
                }
                case AppearanceTab.MatchEffect:
                    // The local slot is written first; a non-test ID clears it. A test ID is then
                    // replaced by 0, so the server receives 0 for it.
                    if (AppearanceFakeServer.IsEnabled)
                    {
                        AppearanceFakeServer.SetEquippedMatchEffect(characterId, itemId);
                        if (AppearanceFakeServer.IsFakeMatchEffect(itemId))
                        {
                            itemId = 0;
                        }
                    }
                    Singleton<ClientSend>.Inst.SetMatchEffect(characterId, itemId);
                    return true;
                default:
                    return false;
            }
        }

        private static List<AppearanceItemData> GetVictoryPoseItems(int characterId)
        {
            List<AppearanceItemData> result = new List<AppearanceItemData>();
            // The default pose is always owned and previews with the 2p_win and 2p_win_loop
            // animations.
            result.Add(new AppearanceItemData
            {
                Id = 0,
                Name = DefaultVictoryPoseName(characterId),
                Owned = true,
                PreviewAnimation = AnimWin,
                PreviewLoopAnimation = AnimWinLoop
            });

            foreach (ItemClass item in Singleton<ItemTable>.Inst.FindVictoryPoses(characterId))
            {
                // Default targets are skipped because the ID 0 entry already stands for them, and
                // this keeps that ID from appearing twice.
                if (ItemTable.IsDefaultVictoryPoseTarget(item.TARGET_ID))
                {
                    continue;
                }

                int itemId = ItemTable.GetVictoryPoseActionNo(item.TARGET_ID);
                // Targets whose action number is zero or negative are dropped, so no second entry
                // with ID 0 or a negative ID appears.
                if (itemId <= 0)
                {
                    continue;
                }

                string preview;
                string loopPreview;
                // The bool result is not checked; the entry takes whatever the out parameters
                // hold.
                SeasonCosmeticPlaceholder.TryGetVictoryPose(itemId, PreviewTarget, out preview, out loopPreview);
                result.Add(new AppearanceItemData
                {
                    Id = itemId,
                    Name = ItemName(item),
                    Owned = IsOwned("VictoryPoseID", item.TARGET_ID),
                    PreviewAnimation = preview,
                    PreviewLoopAnimation = loopPreview
                });
            }

            return result;
        }

        private static List<AppearanceItemData> GetMatchEffectItems()
        {
            List<AppearanceItemData> result = new List<AppearanceItemData>();
            result.Add(new AppearanceItemData
            {
                Id = 0,
                Name = FallbackText.Get("", "無特效", "无特效", "None"),
                Owned = true
            });

            foreach (ItemClass item in Singleton<ItemTable>.Inst.FindItemsByPrizeType("MatchEffectID"))
            {
                int itemId;
                // A TARGET_ID that fails to parse, or parses to zero or less, is skipped; for
                // example "0" would otherwise collide with the None entry.
                if (!int.TryParse(item.TARGET_ID, out itemId) || itemId <= 0)
                {
                    continue;
                }
                result.Add(new AppearanceItemData
                {
                    Id = itemId,
                    Name = ItemName(item),
                    Owned = IsOwned("MatchEffectID", item.TARGET_ID)
                });
            }

            // Test effects go after the real ones, and only when the DEV check passes.
            if (AppearanceFakeServer.IsEnabled)
            {
                result.AddRange(AppearanceFakeServer.GetMatchEffectItems());
            }

            return result;
        }

        private static string DefaultVictoryPoseName(int characterId)
        {
            string category = FallbackText.Get("", "預設動作", "预设动作", "Default");

            ItemClass defaultPose = Singleton<CharactersVersionTable>.Inst.GetDefaultVictoryPose(characterId);
            if (defaultPose == null)
            {
                return category;
            }

            string display = ThemeSeasonEvents.ItemDisplayName(defaultPose.ITEM_NAME);
            // A display name equal to the raw ITEM_NAME is treated as untranslated, and the
            // generic "Default" text is used instead.
            if (!string.IsNullOrEmpty(display) && display != defaultPose.ITEM_NAME)
            {
                return display;
            }

            return category;
        }

        /// <summary>
        /// 項目顯示名稱；找不到則回退 ITEM_NAME。
        /// </summary>
        private static string ItemName(ItemClass item)
        {
            // Unlike DefaultVictoryPoseName, any non-empty result is accepted, even one equal to
            // ITEM_NAME.
            string typeLocText = ThemeSeasonEvents.ItemDisplayName(item.ITEM_NAME);
            if (!string.IsNullOrEmpty(typeLocText))
            {
                return typeLocText;
            }
            return item.ITEM_NAME;
        }

        private static bool IsOwned(string prizeType, string targetId)
        {
            // Owned means ItemTool reports a count above zero for this prize type and target.
            return Singleton<ItemTool>.Inst.GetItem(prizeType, targetId) > 0;
        }

        private static CharacterDataInfo FindCharacter(int characterId)
        {
            CharacterListInfo list = Singleton<CacheData>.Inst?.CharacterListInfo;
            if (list == null)
            {
                return null;
            }
            // Returns null when CacheData, its list, or Characters is missing, or when no
            // character has that ID.
            return list.Characters?.Find((CharacterDataInfo x) => { return x.CharacterID == characterId; });
        }
    }
}
