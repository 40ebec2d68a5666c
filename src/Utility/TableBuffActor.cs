/*
 * Shows one table buff icon and tracks which release IDs currently hold that buff. A _buffId of 0
 * with no release IDs marks the slot as free for reuse, and the slot hides and frees itself when
 * its last release ID is removed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility.Singleton;

namespace Utility
{
    public class TableBuffActor:MonoBehaviour
    {
        //  buffIcon後綴
        private const string BUFF_ICON_SUFFIX = "_BuffIcon";
        //  隱藏圖示
        private const string BUFF_FLAG_HIDDEN = "隱藏圖示";
        // SkillReleaseID 表
        private readonly HashSet<int> _releaseIds = new HashSet<int>();
        private int _buffId = 0;

        // 圖片
        private Image _imgIcon;



        public void InitializeUI()
        {
            _imgIcon = GetComponent<Image>();
            Reset();
        }



        public void Reset()
        {
            gameObject.SetActive(false);
            _releaseIds.Clear();
            _buffId = 0;
        }



        public void RemoveReleaseID(int releaseId)
        {
            // 是否有被移除
            if (_releaseIds.Remove(releaseId))
            {
                // 沒資料了  清空
                if (_releaseIds.Count == 0)
                    Reset();
            }
        }



        public void AddReleaseID(int releaseId)
        {
            _releaseIds.Add(releaseId);
        }



        public void SetTableBuff(int buffId, int releaseId)
        {
            // 設置初始值
            _buffId = buffId;
            _releaseIds.Clear();
            _releaseIds.Add(releaseId);

            // 取得狀態圖示
            BuffClass buffData = BuffTable.Inst.FindDataByID(buffId);
            if (!string.IsNullOrEmpty(buffData.BUFF_ICON))
            {
                // The sprite loads through a callback, so by then the slot may hold a different
                // buff, and the check below drops a stale icon.
                TextureCacheData.Inst.LoadData(buffData.BUFF_ICON + BUFF_ICON_SUFFIX, (sprite =>
                {
                    // Unity's null comparison is true for a destroyed component, so a load that
                    // finishes after destruction is ignored.
                    if (null == this || null == sprite) return;

                    if (!FindActor(buffId, releaseId)) return;//buff ID 不一樣 回去  

                    _imgIcon.sprite = sprite;
                    // The icon stays hidden when BUFF_FLAG contains the hidden marker, even though
                    // the slot is in use.
                    gameObject.SetActive(!(buffData.BUFF_FLAG.Contains(BUFF_FLAG_HIDDEN)));
                }), true);

            }
        }
        public bool FindActor(int buffId, int releaseId)
        {
            return _buffId == buffId && _releaseIds.Contains(releaseId);
        }

        public bool HasBuffID(int buffId)
        {
            // Id 0 means no buff, so asking for 0 never matches a free slot.
            return _buffId != 0 && _buffId == buffId;
        }

        public bool CheckCanUsing()
        {
            return _buffId == 0 && _releaseIds.Count == 0;
        }
            
    }
}
