/*
 * Drives the mailbox LoopScrollRect as its prefab source, data source and size helper. Mail rows
 * are pooled MailItem cells filled from a ListBank. At most one mail, chosen by ID, is expanded.
 * When enabled and at least one mail exists, a hint card takes one extra index after the mails.
 * GetItemsSize adds row heights from the expansion state and the last measured expanded height, so
 * the content size matches the rows ProvideData binds.
 */
using Utility;
using Utility.Other;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// usage: make an empty transform, attach this script on it as a component and set up the param
/// </summary>
namespace Lobby
{
    public class MailLoopVerticalScrollInitialize : MonoBehaviour, LoopScrollPrefabSource, LoopScrollDataSource, LoopScrollSizeHelper
    {
        // 初始化時預先準備的 Item 數量
        private const int POOL_INITIAL_SIZE = 10;

        // 收件項目
        [SerializeField] private GameObject _inboxItem;
        // 收件項目生成的位置
        [SerializeField] private Transform _itemSpawnTarget;

        // Item數據
        private ListBank<MailDataInfo> _infoListBank;
        // 點選開啟收件內容事件
        private Action<MailDataInfo> _toggleCallBack;
        // 領取獎勵事件
        private Action<MailDataInfo> _awardGetCallBack;
        /// <summary>
        /// Passed to each bound cell together with the two callbacks, for the cell to look up prize
        /// records.
        /// </summary>
        private Func<int, List<MailRecordDetailPrizesInfo>> _recordPrizes;
        // 滾動界面
        private LoopScrollRect _loopScrollRect;
        // Item對象池(收件項目)
        private ObjectPool<MailItem> _infoItemPool;
        // 目前展開的郵件（0=全部折疊）
        private int _expandedMailId = 0;
        // 已展開郵件的 cell 高度（量測前使用預設值）
        private float _expandedHeight = 224f;
        // 全部郵件皆已領取時顯示的引導卡片開關（由控制此畫面的 canvas 進入點觸發）。
        private bool _showHint = false;
        // 引導卡片的按鈕圖像（由 MailCanvasController 注入）。
        private Sprite _hintSprite;
        // 列表總數（有郵件且顯示引導卡片時多佔一個 index），讓 Content 高度正確預留。
        private int TotalCount
        {
            get
            {
                int count = _infoListBank.GetListLength();
                // With 3 mails and the hint on, the total is 4. With 0 mails it is 0, so the hint
                // card never appears on an empty list.
                return (count > 0 && _showHint) ? count + 1 : count;
            }
        }

        public int ExpandedMailId => _expandedMailId;

        // 初始化介面
        public void Initialize()
        {
            if (_itemSpawnTarget == null)
            {
                _itemSpawnTarget = transform;
            }

            // OnCreateItem runs Initialize on each MailItem the pool creates.
            _infoItemPool = new ObjectPool<MailItem>(_inboxItem, POOL_INITIAL_SIZE, false, _itemSpawnTarget, string.Empty, OnCreateItem);
            _infoListBank = new ListBank<MailDataInfo>();
            _loopScrollRect = GetComponent<LoopScrollRect>();
            _loopScrollRect.prefabSource = this;
            _loopScrollRect.dataSource = this;
            _loopScrollRect.sizeHelper = this;
            // The bank is still empty here, so the scroll starts with no cells.
            _loopScrollRect.totalCount = TotalCount;
            _loopScrollRect.RefillCells();
        }

        // 註冊事件
        public void RegisterEvent(Action<MailDataInfo> toggle, Action<MailDataInfo> award, Func<int, List<MailRecordDetailPrizesInfo>> recordPrizes)
        {
            // Cells read these on every ProvideData, so they must be set before any data is
            // loaded.
            _toggleCallBack = toggle;
            _awardGetCallBack = award;
            _recordPrizes = recordPrizes;
        }

        // 由控制此畫面的 canvas 設定引導卡片開關 + 按鈕圖像。
        public void SetHint(bool show, Sprite sprite = null)
        {
            // The list is not refreshed here; a new value takes effect on the next RefillData or
            // RefreshData. A null sprite keeps the previous one.
            _showHint = show;
            if (sprite != null) _hintSprite = sprite;
        }

        // 設定展開項目（0=折疊全部）
        public void SetExpanded(int mailId)
        {
            // Choosing a different mail resets the height to the collapsed default until
            // ProvideData measures the expanded cell.
            if (_expandedMailId == mailId) return;
            _expandedMailId = mailId;
            _expandedHeight = 224f;
        }

        // 更新列表、USE NPC
        public void SetListBank(List<MailDataInfo> data)
        {
            // Loads new data and rebuilds the visible cells; UpdateListBank instead refreshes them
            // while keeping the scroll position where it can.
            _infoListBank.SetListBankDatas(data);
            RefillData();
        }

        // 更新列表、關閉顯示、USE MAILBOX
        public void UpdateListBank(List<MailDataInfo> data)
        {
            _infoListBank.SetListBankDatas(data);
            RefreshData();
        }

        // 依序加載物件
        public GameObject GetObject(int index)
        {
            return _infoItemPool.Spawn().gameObject;
        }

        // 索引並更新配置數據
        // 最後一個 index 若為引導卡片（純連結訊息，無郵件資料）。
        public void ProvideData(Transform transform, int idx)
        {
            MailItem infoItem = transform.GetComponent<MailItem>();
            RectTransform rt = infoItem.transform as RectTransform;
            // A zero scale is restored to one before the cell is shown.
            if (rt.localScale == Vector3.zero)
                rt.localScale = Vector3.one;

            // Any index at or past the mail count is the hint card, which carries no mail data.
            if (idx >= _infoListBank.GetListLength())
            {
                // 引導卡片
                infoItem.ConfigureHint(_hintSprite);
                return;
            }

            MailDataInfo data = _infoListBank.GetListBankData(idx);
            bool isExpanded = data.MailID == _expandedMailId;
            // Callbacks are registered on every bind because pooled cells may have been used for
            // other mails.
            infoItem.RegisterEvent(_toggleCallBack, _awardGetCallBack, _recordPrizes);
            infoItem.ConfigureCell(data, isExpanded);

            // 量測展開後的實際高度，之後引擎重算時用真實值
            if (isExpanded)
            {
                // The measured height replaces the default, so later GetItemsSize calls use the
                // real expanded size.
                _expandedHeight = infoItem.Height;
            }
        }

        // 將物品歸還給物件池
        public void ReturnObject(Transform trans)
        {
            MailItem infoItem = trans.GetComponent<MailItem>();
            _infoItemPool.Despawn(infoItem);
        }

        // USE MAILBOX
        public float GetItemsSize(int itemStart, int itemEnd)
        {
            // Adds heights over the range clamped to 0 and TotalCount. For example, with 3 mails,
            // the hint on and mail 1 expanded and measured at 400, the range 0 to 4 gives 224 +
            // 400 + 224 + 79 = 927.
            int mailCount = _infoListBank.GetListLength();
            int upper = Mathf.Min(itemEnd, TotalCount);
            float total = 0f;
            for (int i = Mathf.Max(0, itemStart); i < upper; i++)
            {
                if (i >= mailCount)
                {
                    // 引導卡片
                    total += 79f;
                }
                else if (_expandedMailId != 0 && _infoListBank.GetListBankData(i).MailID == _expandedMailId)
                {
                    total += _expandedHeight;
                }
                else
                {
                    total += 224f;
                }
            }
            return total;
        }

        // USE NPC
        public void RefillData()
        {
            _loopScrollRect.totalCount = TotalCount;
            _loopScrollRect.RefillCells();
        }

        // 將物件下滑回到初始位置
        public void RefreshData()
        {
            int newTotalCount = TotalCount;
            // The old first visible index is read before the count changes, so the code can tell
            // whether the list shrank past it.
            int oldFirstItem = _loopScrollRect.GetFirstItem(out _);

            _loopScrollRect.totalCount = newTotalCount;

            // If the first visible row is now past the end (for example it was 12 and only 10 rows
            // remain), cells are refilled from the end; otherwise the existing cells are refreshed
            // in place.
            if (newTotalCount > 0 && oldFirstItem >= newTotalCount)
            {
                _loopScrollRect.RefillCellsFromEnd();
                return;
            }

            _loopScrollRect.RefreshCells();
        }

        // 物件池初始化指派事件
        private void OnCreateItem(MailItem item) => item.Initialize();
    }
}
