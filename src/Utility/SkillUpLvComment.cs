/*
 * Applies a skill level-up reply. Success and failure both raise SkillLevelUp with the parsed
 * reply. On success the character list is re-requested with tag "Cache" and gold is synced when
 * the raw JSON has a GoldCoin key. A level change is written to the cached character, and a
 * level-up screen is built. Each returned skill then has its level copied into the cached skill
 * group and its currency written to the item store.
 */
using Utility;
using System.Collections.Generic;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    public class SkillUpLvComment : IPacketHandler
    {
        public void Process(Newtonsoft.Json.Linq.JObject data)
        {
            var skillUpLvInfo = JsonUtility.FromJson<SkillUpLvInfo>(data.ToString());
            if (skillUpLvInfo.e == 0 && string.IsNullOrEmpty(skillUpLvInfo.ErrString))
            {
                // 先派發技能升級事件
                LobbyCharacterEvent.Trigger(LobbyCharacterEventType.SkillLevelUp, skillUpLvInfo: skillUpLvInfo);
                // Sent with an empty ID list and tag Cache right after the event, whatever the
                // rest of the reply contains.
                ClientSend.Inst.ChapterCharacterList(new List<string>(), "Cache");
                // The raw JObject is checked rather than the parsed field, because a missing key
                // leaves GoldCoin at 0, which looks the same as a real balance of 0.
                if (data["GoldCoin"] != null)
                {
                    // 同步金幣並刷新錢包顯示
                    ItemTool.Inst.SetItem("GoldCoin","0", skillUpLvInfo.GoldCoin);
                    WalletEvent.Trigger(WalletEventType.WalletUpdate);
                }
                
                if (skillUpLvInfo.UpdataSkills.Character != null)
                {
                    var dataInfo= new CharacterLevelUpDataInfo();
                    dataInfo.BeforeLv = skillUpLvInfo.UpdataSkills.Character.BeforeLv;
                    dataInfo.BeforeExp = skillUpLvInfo.UpdataSkills.Character.BeforeExp;
                    dataInfo.AfterLv = skillUpLvInfo.UpdataSkills.Character.AfterLv;
                    dataInfo.AfterExp = skillUpLvInfo.UpdataSkills.Character.AfterExp;
                    
                    // AfterLv 0 is taken as no level data and leaves the cached character alone,
                    // yet the level-up screen below is still built.
                    if (dataInfo.AfterLv != 0)
                    {
                        var sourceCharacter = CacheData.Inst.CharacterListInfo?.Characters?.Find(x => x.CharacterID == skillUpLvInfo.UpdataSkills.CharacterID);
                        if (sourceCharacter != null)
                        {
                            sourceCharacter.Level = dataInfo.AfterLv;
                            sourceCharacter.Exp = dataInfo.AfterExp;
                            // 角色等級變更時刷新角色列表
                            LobbyCharacterEvent.Trigger(LobbyCharacterEventType.UpdateCharacterList);
                        }
                        else
                        {
                            Debug.LogWarning($"[SkillUpLv] CharacterListInfo 查無角色 {skillUpLvInfo.UpdataSkills.CharacterID}，略過等級同步");
                        }
                    }
                    
                    // dataInfo is captured by the callback, which runs once the screen is cloned
                    // and then hands it the before and after values.
                    BaseCreate.Inst.CloneCharacterLevelUp(()=>
                    {
                        CharacterLevelUpEvent.Trigger(CharacterLevelUpEventType.SetCharacterLevelUpData, dataInfo);
                    });
                    // Looked up once before the loop. If the character has no cached group, levels
                    // are not updated, but currencies are still written.
                    var skillObj= CacheData.Inst.GetSkillObj(skillUpLvInfo.UpdataSkills.CharacterID); 
                    if (skillUpLvInfo.UpdataSkills.Datas == null)
                    {
                        // Returning here skips only the per-skill loop; the event, gold sync and
                        // level-up screen steps above have already run.
                        return;
                    }
                    foreach (var skill in skillUpLvInfo.UpdataSkills.Datas)
                    {
                        if (skillObj?.Datas != null)
                        { 
                            foreach (var skillsInfo in skillObj.Datas)
                            {
                                // Only the first cached entry with a matching ID is updated, and
                                // then the inner search stops.
                                if (skillsInfo.ID == skill.ID)
                                {
                                    skillsInfo.Level = skill.Level;
                                    break;
                                }
                            }
                        }
                        // 寫入統一貨幣快取（key: SkillCurrency）
                        ItemTool.Inst.SetItem("SkillCurrency",
                            $"{skill.ID}-{skillUpLvInfo.UpdataSkills.CharacterID}",
                            skill.Currency);
                    }
                }
            }
            else
            {
                // 失敗時仍派發 SkillLevelUp 事件
                LobbyCharacterEvent.Trigger(LobbyCharacterEventType.SkillLevelUp, skillUpLvInfo: skillUpLvInfo);
            }
        }
    }
}
