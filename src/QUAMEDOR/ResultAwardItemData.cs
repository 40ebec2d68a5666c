/*
 * Plain data holder that ResultAwardModule fills and passes to ResultAwardItem.SetData.
 */
using UnityEngine;

namespace QUAMEDOR
{
    public class ResultAwardItemData
    {
        public Sprite SpriteAward { get; set; }
        public string AwardCount { get; set; }

        // 道具類型(道具表的 ITEM_TYPE)。
        public string ItemType { get; set; }
        public string ItemName { get; set; }
    }
}
