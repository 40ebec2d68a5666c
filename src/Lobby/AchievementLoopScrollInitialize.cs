/*
 * Lays out achievement entries in a recycled scroll, three entries per row. SetListBank copies the
 * given list and sets the scroll's row count by rounding up. The scroll then takes pooled rows
 * from GetObject, gives them back through ReturnObject, and asks ProvideData to fill each row's
 * child cells from the flat list. Clicking a cell opens the achievement list canvas with items
 * that CharacterItems builds from the cached collect-mission progress. Initialize must run before
 * SetListBank, because it creates the pool and sets this component as the scroll's prefab and data
 * source.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Extensions;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Lobby
{
    /// <summary>
    /// 成就角色格：每列 ItemsPerRow 格（列 prefab 的子節點），每格顯示角色名稱、
    /// 進度（currentQuantity/achievedQuantity）與鎖定；點選開啟該角色的成就清單。
    /// </summary>
    public class AchievementLoopScrollInitialize : MonoBehaviour, LoopScrollPrefabSource, LoopScrollMultiDataSource
    {
        /// <summary>
        /// Entries per row. Both the row count in SetListBank and the flat index in ProvideData
        /// depend on it, and any row children past this count are hidden.
        /// </summary>
        private const int ItemsPerRow = 3;

        public GameObject InboxItem;
        public Transform ItemSpawnTarget;

        private readonly List<AchieveItemInfo> _items = new List<AchieveItemInfo>();
        private LoopScrollRectMulti _loopScrollRect;
        private ObjectPool<RectTransform> _rowPool;

        public void Initialize()
        {
            if (ItemSpawnTarget == null) ItemSpawnTarget = transform;
            // The pool starts with four rows parented under ItemSpawnTarget, which the fallback
            // above keeps non-null.
            _rowPool = new ObjectPool<RectTransform>(InboxItem, 4, true, ItemSpawnTarget);
            _loopScrollRect = GetComponent<LoopScrollRectMulti>();
            _loopScrollRect.prefabSource = this;
            _loopScrollRect.dataSource = this;
            // The scroll starts with zero rows, so nothing is built until SetListBank supplies
            // data.
            _loopScrollRect.totalCount = 0;
            _loopScrollRect.RefillCells();
        }

        /// <summary>Shows the rows; with <paramref name="keepScroll"/> the scroll position is kept.</summary>
        public void SetListBank(List<AchieveItemInfo> data, bool keepScroll = false)
        {
            _items.Clear();
            if (data != null) _items.AddRange(data);
            // Ceiling division: 7 entries give (7 + 2) / 3 = 3 rows, 6 entries give 2 rows, and an
            // empty or null list gives 0.
            _loopScrollRect.totalCount = (_items.Count + ItemsPerRow - 1) / ItemsPerRow;
            // RefreshCells redraws the current rows in place, which keeps the scroll position.
            // RefillCells rebuilds the rows from the start.
            if (keepScroll) _loopScrollRect.RefreshCells();
            else _loopScrollRect.RefillCells();
        }

        public GameObject GetObject(int index) => _rowPool.Spawn().gameObject;

        public void ReturnObject(Transform trans) => _rowPool.Despawn(trans as RectTransform);

        public void ProvideData(Transform row, int rowIndex)
        {
            row.localScale = Vector3.one;
            for (int i = 0; i < row.childCount; i++)
            {
                var cell = row.GetChild(i);
                // Maps the row and child to the flat list. For example, row 2, child 1 maps to
                // entry 7.
                int index = rowIndex * ItemsPerRow + i;
                // A cell is hidden when it is past ItemsPerRow or past the end of the list. With 7
                // entries, the last row shows one cell and hides two.
                bool has = i < ItemsPerRow && index < _items.Count;
                cell.gameObject.SetActive(has);
                if (has) ConfigureCell(cell, _items[index]);
            }
        }

        private static void ConfigureCell(Transform cell, AchieveItemInfo info)
        {
            var name = cell.Find("txt_Name");
            if (name != null) name.GetOrAddComponent<Text>().text = info.content;
            var count = cell.Find("txt_Count");
            if (count != null) count.GetOrAddComponent<Text>().text = $"{info.currentQuantity}/{info.achievedQuantity}";
            var locked = cell.Find("img_Lock");
            if (locked != null) locked.gameObject.SetActive(info.isLock);
            // The id is held in a local so the click handler keeps it. Each reconfigure of a
            // reused cell replaces OnClickCall.
            int characterId = info.missionId;
            cell.gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall = () => OpenCharacter(characterId);
        }

        private static void OpenCharacter(int characterId)
        {
            // The list canvas is looked up only inside the callback passed to
            // CloneAchieveListInfo. If that service is not registered, nothing is shown.
            LobbyCreate.Inst.CloneAchieveListInfo(() =>
            {
                if (MonoSingleton<LobbyServiceLocator>.Inst.TryGetService<CanvasAchieveListInfo>(out var list))
                    list.ShowWithItems(characterId, CharacterItems(characterId));
            });
        }

        /// <summary>
        /// The character's collect missions from the last progress list, one entry each: its mission's
        /// category picks the list page's tab, its CONDITION item (whose TARGET_ID names the character
        /// after the '-') is what is shown.
        /// </summary>
        private static List<AchieveItemInfo> CharacterItems(int characterId)
        {
            var items = new List<AchieveItemInfo>();
            var progress = Singleton<CacheData>.Inst.MissionCollectListInfo?.List;
            // If there is no cached progress, the method returns an empty list rather than null.
            if (progress == null) return items;
            foreach (var mission in progress)
            {
                var data = Singleton<MissionsTable>.Inst.FindDataByID(mission.MissionID);
                var item = data == null ? null : Singleton<ItemTable>.Inst.FindDataByName(data.CONDITION);
                var target = item?.TARGET_ID?.Split('-');
                // A mission is skipped if it has no table row, no CONDITION item, or a TARGET_ID
                // whose second '-' part differs from the id. For example, a TARGET_ID of "X-12"
                // splits into two parts and matches characterId 12.
                if (target == null || target.Length < 2 || target[1] != characterId.ToString()) continue;
                // missionId is set to the character id, matching how ConfigureCell reads it.
                // realMissionId keeps the mission's own id.
                items.Add(new AchieveItemInfo
                {
                    category = data.CATEGORY,
                    content = data.CONDITION,
                    itemName = data.CONDITION,
                    currentQuantity = mission.Amount,
                    achievedQuantity = data.ACHIEVED_QUANTITY,
                    missionId = characterId,
                    realMissionId = mission.MissionID,
                    isGeted = mission.Geted,
                });
            }
            return items;
        }
    }
}
