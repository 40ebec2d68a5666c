/*
 * Applies a skill list reply only when e is 0 and ErrString is empty. The per-character skill
 * groups are merged into CacheData.SkillListInfo. Each skill's currency is written to the item
 * store under type SkillCurrency with key "skillID-characterID". Reload events are then raised for
 * the lobby character view, for the EtherWorkshop when s asks for it, and for the societies chat
 * tab when s starts with Societies. A failed reply changes nothing and raises no event.
 */
using Utility;
using System.Collections.Generic;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 技能清單回應：合併進 CacheData.SkillListInfo，並寫入技能貨幣快取。
    /// </summary>
    public class SkillListComment : IPacketHandler
    {
        public void Process(Newtonsoft.Json.Linq.JObject data)
        {
            // Uses Newtonsoft's ToObject on the JObject, unlike the sibling handlers, which
            // round-trip through JsonUtility.
            var skillListInfo = data.ToObject<SkillListInfo>();
            if (skillListInfo.e == 0 && string.IsNullOrEmpty(skillListInfo.ErrString))
            {
                // An absent list becomes empty so the merge and the loop below can walk it, and
                // an empty list leaves the cache unchanged.
                skillListInfo.Skills ??= new List<SkillsObj>();
                // The merge runs before the currency loop and the events, so listeners that read
                // CacheData already see the new groups.
                MergeIntoCache(skillListInfo);
                foreach (var skillObj in skillListInfo.Skills)
                {
                    // A group with null Datas is still stored by the merge but writes no currency
                    // here.
                    if (skillObj?.Datas == null) continue;
                    foreach (var skillInfo in skillObj.Datas)
                    {
                        // 寫入統一貨幣快取（key: SkillCurrency）
                        ItemTool.Inst.SetItem("SkillCurrency", $"{skillInfo.ID}-{skillObj.CharacterID}", skillInfo.Currency);
                    }
                }

                // 技能資料回來 → 派發 ReloadSkillList
                LobbyCharacterEvent.Trigger(LobbyCharacterEventType.ReloadSkillList, 0, 0, null, skillListInfo);

                // s 為 EtherWorkshop 時另行通知 EtherWorkshop 更新技能列表
                if (skillListInfo.s == "EtherWorkshop")
                {
                    // Fires only for an exact s of "EtherWorkshop"; the skill currency refresh
                    // below fires on every successful reply.
                    EtherWorkshopEvent.Trigger(EtherWorkshopEventType.ReloadSkillList);
                }

                // 【EtherWorkshop】技能塵同步
                EtherWorkshopEvent.Trigger(EtherWorkshopEventType.RefreshSkillCurrency);

                // 【SocietiesNews】s 以 Societies 開頭時更新技能碎片顯示
                if (!string.IsNullOrEmpty(skillListInfo.s) && skillListInfo.s.StartsWith("Societies"))
                {
                    Lobby.SocietiesNewsEvent.Trigger(
                        Lobby.SocietiesNewsEventType.SkillPiecesRefreshed,
                        Lobby.SocietiesNewsTab.Chat);
                }
            }
        }

        /// <summary>
        /// 合併進快取：快取尚無清單時直接替換；否則同角色整組覆寫，未曾載入的角色補上。
        /// </summary>
        private static void MergeIntoCache(SkillListInfo info)
        {
            var cached = CacheData.Inst.SkillListInfo;
            // With no cached list, the reply object itself becomes the cache, so later merges
            // mutate this instance.
            if (cached?.Skills == null)
            {
                CacheData.Inst.SkillListInfo = info;
                return;
            }
            foreach (var skill in info.Skills)
            {
                if (skill == null) continue;
                // Matching is by CharacterID only. Example: the cache holds characters 1 and 2 and
                // the reply holds 2 and 3; group 2 is replaced whole, 3 is appended and 1 is left
                // untouched.
                int idx = cached.Skills.FindIndex(x => x != null && x.CharacterID == skill.CharacterID);
                if (idx >= 0)
                {
                    cached.Skills[idx] = skill; // 該角色整組刷新
                }
                else
                {
                    cached.Skills.Add(skill); // 補齊未曾載入的角色
                }
            }
        }
    }
}
