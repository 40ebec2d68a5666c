/*
 * Creates the sticker window's recycled list and turns cached emoji data into StickerItemInfo
 * rows. Each bind initializes the cell, applies ScrollFadeController to it against the viewport,
 * hands it the current OnStickerClicked and configures it with its row. BuildStickerListFromCache
 * produces the rows, with character entries before general ones. IsNormalSticker and
 * IsCharacterSticker split non-null rows into two groups that do not overlap.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Other;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>
    /// 表情窗口循环列表的启动与数据注入，挂在带 LoopScrollRect 的游戏对象上。
    /// InboxItem——每个单元格的 prefab（StickerItemActor）
    /// ItemSpawnTarget——单元格生成的父节点，未配置时用自身
    /// </summary>
    public class StickerLoopScrollInitialize : MonoBehaviour
    {
        public GameObject InboxItem;
        public Transform ItemSpawnTarget;
        public System.Action<string> OnStickerClicked;

        private LoopScrollRect _loopScrollRect;
        private ScrollListController<StickerItemInfo, StickerItemActor> _list;

        public void Initialize()
        {
            if (ItemSpawnTarget == null)
            {
                ItemSpawnTarget = transform;
            }
            _loopScrollRect = GetComponent<LoopScrollRect>();
            _list = new ScrollListController<StickerItemInfo, StickerItemActor>(
                _loopScrollRect,
                InboxItem,
                (item, data, idx) =>
                {
                    item.Initialize(_loopScrollRect);
                    ScrollFadeController.ApplyTo(_loopScrollRect.viewport, item);
                    // The delegate is copied when a cell is bound, so a later change to
                    // OnStickerClicked reaches only cells bound after that change.
                    item.OnClickCall = OnStickerClicked;
                    item.ConfigureCell(data, idx);
                },
                ItemSpawnTarget,
                10);
        }

        /// <summary>
        /// 外层传整套数据源进来。
        /// </summary>
        public void SetListBank(List<StickerItemInfo> data)
        {
            _list.SetData(data);
        }

        /// <summary>
        /// 重新填充列表
        /// </summary>
        public void RefillData()
        {
            _list.RefillData();
        }

        /// <summary>
        /// 刷新已显示单元的数据
        /// </summary>
        public void RefrashData()
        {
            _list.RefreshData();
        }

        // 由缓存的表情数据生成列表数据
        public static List<StickerItemInfo> BuildStickerListFromCache()
        {
            List<StickerItemInfo> list = new List<StickerItemInfo>();
            // Always returns a list, which is empty when any link of the cache chain is null; it
            // holds all Character entries first, then all General entries, each group in source
            // order.
            EmojiListInfo cache = CacheData.Inst?.EmojiListInfo?.List;
            if (cache == null)
            {
                return list;
            }
            AppendStickerEntries(cache.Character, list);
            AppendStickerEntries(cache.General, list);
            return list;
        }

        // 普通表情：PrizeType 为 Emoji，或 TargetID 为 6 位数字
        public static bool IsNormalSticker(StickerItemInfo info)
        {
            if (info == null)
            {
                return false;
            }
            // Exact, case-sensitive match. For example, PrizeType "Emoji" is normal whatever its
            // TargetID; otherwise TargetID "123456" is normal, while "12345" and "12a456" are not.
            if (info.PrizeType == "Emoji")
            {
                return true;
            }
            return IsSixDigitTargetID(info.TargetID);
        }

        // 形象类表情：非普通表情
        public static bool IsCharacterSticker(StickerItemInfo info)
        {
            // Null is neither kind, so the two checks are complementary only for non-null info.
            return info != null && !IsNormalSticker(info);
        }

        private static bool IsSixDigitTargetID(string targetID)
        {
            if (string.IsNullOrEmpty(targetID) || targetID.Length != 6)
            {
                return false;
            }
            for (int i = 0; i < targetID.Length; i++)
            {
                // char.IsDigit accepts any Unicode decimal digit, not only ASCII 0-9.
                if (!char.IsDigit(targetID[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 把 EmojiListInfo 中的 Character / General 数据转换为列表数据
        /// </summary>
        private static void AppendStickerEntries(List<EmojiInfo> src, List<StickerItemInfo> dst)
        {
            // Null source lists and null entries are skipped, so the output can be shorter than
            // the source.
            if (src == null)
            {
                return;
            }
            for (int i = 0; i < src.Count; i++)
            {
                EmojiInfo info = src[i];
                if (info == null)
                {
                    continue;
                }

                // IconKey 取 ItemTable 中的小图标路径
                ItemClass item = ItemTable.Inst.FindDataByName(info.ItemName);
                // An item missing from ItemTable gets an empty IconKey, which leaves its cell's
                // icon hidden in StickerItemActor.ApplyIcon.
                string iconKey = item != null ? item.ICON : string.Empty;

                dst.Add(new StickerItemInfo
                {
                    ItemName = info.ItemName,
                    PrizeType = info.PrizeType,
                    TargetID = info.TargetID,
                    IconKey = iconKey,
                });
            }
        }
    }
}
