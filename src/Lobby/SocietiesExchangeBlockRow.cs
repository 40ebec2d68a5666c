/*
 * One row of the skill exchange list: either a header with rarity, bar sprite, title and note, or
 * up to one row of cards sharing one box sprite.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Lobby
{
    /// <summary>
    /// 技能兌換列表的一列資料：標題列或卡片列。
    /// </summary>
    public class SocietiesExchangeBlockRow
    {
        public bool IsHeader;

        public SocietiesSkillRarity Rarity;

        public Sprite HeaderBar;

        public Sprite CardBox;

        public string Title = string.Empty;

        public string Note = string.Empty;

        public readonly List<SocietiesExchangeCard> Cards = new List<SocietiesExchangeCard>();
    }
}
