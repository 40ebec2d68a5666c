/*
 * Holds catalog data shared across canvases as public fields on a singleton, which other code
 * fills and reads directly. Reset returns every field to its default.
 */
using System.Collections.Generic;

namespace Utility
{
    /// <summary>
    /// 角色目錄本地快取。
    /// 存放人物清單、皮膚、卡牌、技能、圖示與日隨機技能等在多個 Canvas 間共用的靜態資料。
    /// </summary>
    public class CharacterCatalogCache : Singleton.Singleton<CharacterCatalogCache>
    {
        /// <summary>角色目錄。</summary>
        public CharacterListInfo CharacterListInfo;

        /// <summary>皮膚目錄。</summary>
        public SkinListInfo SkinListInfo;

        /// <summary>卡牌目錄。</summary>
        public CardListInfo CardListInfo;

        /// <summary>技能目錄。</summary>
        public SkillListInfo SkillListInfo;

        /// <summary>圖示目錄。</summary>
        public IconListInfo IconListInfo;

        /// <summary>日隨機技能。</summary>
        public List<DailyRandomSkill> DailyRandomSkills;

        /// <summary>目前選擇的技能組 index。</summary>
        public int SelectSkillGroupIndex;

        /// <summary>
        /// 清除所有快取的目錄資料，並將技能組選擇重置為 0。
        /// </summary>
        public void Reset()
        {
            // After Reset every catalog field is null, including DailyRandomSkills, which is not
            // an empty list. Readers must handle null until the data is loaded again.
            CharacterListInfo = null;
            SkinListInfo = null;
            CardListInfo = null;
            SkillListInfo = null;
            IconListInfo = null;
            DailyRandomSkills = null;
            SelectSkillGroupIndex = 0;
        }
    }
}
