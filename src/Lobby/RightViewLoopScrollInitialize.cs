/*
 * Builds the lobby's right-side icon column and serves it to a LoopScrollRect as both the prefab
 * source and the data source, using pooled RightIconItem cells. Initialize must run first: it
 * creates the pool, the bank and _nowList from the fixed icon order, leaving out icons that are
 * locked. SetList, SetRedPoint and RefreshUnlockState change _nowList and push it through
 * infoListBank. A full rebuild also resizes the column to fit up to ten icons. Separately,
 * PlayItemScaleAnim and ResetItemScale animate the cells that are visible.
 */
using DG.Tweening;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Other;

namespace Lobby
{
    /// <summary>
    /// 右側列表（功能圖示 + 紅點狀態）。
    /// </summary>
    public class RightViewLoopScrollInitialize : MonoBehaviour, LoopScrollPrefabSource, LoopScrollDataSource
    {
        [SerializeField] private GameObject _rightIconItem;
        [SerializeField] private Transform _itemSpawnTarget;

        public ListBank<MenuListInfo> infoListBank;
        public Action<MenuListInfo, Transform> SelectGameTypeCallBack;

        /// <summary>
        /// The column width stays fixed at 160. Only the height follows the item count.
        /// </summary>
        private const int RIGHT_SCROLL_WIDTH = 160;
        private const int RIGHT_SCROLL_MAX_HEIGHT = 1215;
        /// <summary>
        /// Up to this many icons, the column shrinks to fit its content. Above it, the height is
        /// capped at 1215 and the list scrolls.
        /// </summary>
        private const int RIGHT_SCROLL_MAX_ITEM_COUNT = 10;
        private const int POOL_START_SIZE = 10;
        private const float ITEM_SCALE_COLLAPSED = 0.5f;
        private const float ITEM_SCALE_DURATION = 0.16f;
        /// <summary>
        /// Each cell starts 0.035 s after the previous one. For example, expanding three cells
        /// starts them at 0.22, 0.255 and 0.29 s, and each runs for 0.16 s, so the whole run ends
        /// at 0.45 s.
        /// </summary>
        private const float ITEM_SCALE_STAGGER = 0.035f;
        private const float ITEM_ANIM_EXPAND_DELAY = 0.22f;

        /// <summary>
        /// This list sets the display order. Activity and Mission are not in it, so they never
        /// appear in this column.
        /// </summary>
        private readonly List<string> _iconList = new List<string>
        {
            RightListName.Announcement,
            RightListName.Mail,
            RightListName.Friend,
            RightListName.OverallRankingList,
            RightListName.Achievement,
            RightListName.BattleRecord,
            RightListName.MonthlySign,
            RightListName.Setting,
            RightListName.TutorialBook
        };

        /// <summary>
        /// The rows currently shown, in the same order as _iconList, with each row's red-dot flag.
        /// </summary>
        private List<MenuListInfo> _nowList = new List<MenuListInfo>();
        private bool _isListBuilt;

        // 上一次說明書圖示的解鎖狀態。
        private bool? _lastTutorialBookUnlocked;

        private LoopScrollRect _loopScrollRect;
        private ObjectPool<RightIconItem> _infoItemPool;
        private List<MenuListInfo> _infoList = new List<MenuListInfo>();
        private Sequence _itemScaleSequence;
        private Action _itemScaleOnComplete;
        /// <summary>
        /// Reused buffer returned by GetCellsTopToBottom. The next call clears it, so callers must
        /// not keep it.
        /// </summary>
        private readonly List<RectTransform> _cellCache = new List<RectTransform>();

        public void Initialize()
        {
            if (_itemSpawnTarget == null)
            {
                _itemSpawnTarget = transform;
            }

            _infoItemPool = new ObjectPool<RightIconItem>(_rightIconItem, POOL_START_SIZE, false, _itemSpawnTarget, "");
            infoListBank = new ListBank<MenuListInfo>();
            _infoList = new List<MenuListInfo>();
            _nowList = new List<MenuListInfo>();
            _isListBuilt = false;

            // Locked icons are left out at the start. RefreshUnlockState adds them later when they
            // unlock.
            for (int i = 0; i < _iconList.Count; i++)
            {
                if (!IsIconUnlocked(_iconList[i]))
                {
                    continue;
                }

                _nowList.Add(new MenuListInfo
                {
                    btnName = _iconList[i],
                    IsOpenRedPoint = false,
                });
            }

            _loopScrollRect = GetComponent<LoopScrollRect>();
            _loopScrollRect.prefabSource = this;
            _loopScrollRect.dataSource = this;

            // The scroll is wired to the new, still-unfilled bank. _nowList only reaches the bank
            // through SetList or RebuildList.
            _loopScrollRect.totalCount = infoListBank.GetListLength();
            _loopScrollRect.RefillCells(0, 0);
        }

        //預留方法
        public void SetList()
        {
            // The first call does a full rebuild with resizing. Later calls only refresh the
            // existing cells.
            if (_isListBuilt)
            {
                infoListBank.SetListBankDatas(_nowList);
                RefrashData();
            }
            else
            {
                RebuildList();
            }
        }

        //預留方法,標記列表的某個按鈕左上紅點是否開啟
        public void SetRedPoint(string type, bool isOpenRedPoint)
        {
            // Does nothing for an icon that is not currently shown, such as a locked one, or when
            // the flag is already set to this value.
            var data = _nowList.Find(data => data.btnName == type);

            if (data == null)
            {
                return;
            }

            if (data.IsOpenRedPoint == isOpenRedPoint)
            {
                return;
            }

            data.IsOpenRedPoint = isOpenRedPoint;
            infoListBank.SetListBankDatas(_nowList);
            // RefreshCells updates the cells in place, so the scroll position is kept, unlike
            // RefillCells(0, 0).
            RefrashData();
        }

        // 說明書（help）與簽到（checkin）圖示的解鎖狀態改變時，重新整理列表
        public void RefreshUnlockState()
        {
            var changed = false;

            for (int i = 0; i < _iconList.Count; i++)
            {
                var name = _iconList[i];
                var index = _nowList.FindIndex(data => data.btnName == name);
                var unlocked = IsIconUnlocked(name);

                // A newly unlocked icon comes back with its red dot off, because its earlier flag
                // was dropped when it was removed.
                if (unlocked && index < 0)
                {
                    var insertIndex = FindInsertIndex(i);
                    _nowList.Insert(insertIndex, new MenuListInfo
                    {
                        btnName = name,
                        IsOpenRedPoint = false,
                    });
                    changed = true;
                }
                else if (!unlocked && index >= 0)
                {
                    _nowList.RemoveAt(index);
                    changed = true;
                }
            }

            if (!changed)
            {
                return;
            }

            // Only a change to the icon set triggers a rebuild, which also resizes the column.
            RebuildList();
        }

        /// <summary>依決定好的圖示順序，把圖示插回該在的位置（放在它前面最近一個已存在圖示之後）。</summary>
        private int FindInsertIndex(int iconIndex)
        {
            // For example, if MonthlySign (order 6) unlocks and BattleRecord (order 5) sits at
            // index 5 of _nowList, it is inserted at 6. If no earlier icon is present, it goes
            // first.
            for (int i = iconIndex - 1; i >= 0; i--)
            {
                var index = _nowList.FindIndex(data => data.btnName == _iconList[i]);
                if (index >= 0)
                {
                    return index + 1;
                }
            }

            return 0;
        }

        private bool IsIconUnlocked(string name)
        {
            if (name == RightListName.MonthlySign)
            {
                return MonthlySignEntry.Available;
            }

            if (name == RightListName.TutorialBook)
            {
                var unlocked = TutorialCardData.IsHandbookUnlocked();
                if (unlocked != _lastTutorialBookUnlocked)
                {
                    _lastTutorialBookUnlocked = unlocked;
                }

                return unlocked;
            }

            // Every icon other than MonthlySign and TutorialBook is always available.
            return true;
        }

        public void PlayItemScaleAnim(bool isExpand, Action onComplete = null)
        {
            // An animation still running is stopped first, and its completion callback runs at
            // once.
            KillItemScaleSequence();

            var cells = GetCellsTopToBottom();
            if (cells.Count == 0)
            {
                // With no visible cells, the callback runs immediately and no sequence is created.
                onComplete?.Invoke();
                return;
            }

            var scaleFrom = isExpand ? ITEM_SCALE_COLLAPSED : 1f;
            var scaleTarget = isExpand ? 1f : ITEM_SCALE_COLLAPSED;
            var alphaTarget = isExpand ? 1f : 0f;
            var ease = isExpand ? Ease.OutBack : Ease.InBack;
            var startDelay = isExpand ? ITEM_ANIM_EXPAND_DELAY : 0f;

            // SetLink ties the sequence to this GameObject, so it is killed if the object is
            // destroyed.
            _itemScaleSequence = DOTween.Sequence().SetLink(gameObject);

            for (var index = 0; index < cells.Count; index++)
            {
                // 展開時「最底下的圖標先出現」往上彈，收合時則是「最上面的圖標先縮回去」往下縮
                var item = isExpand ? cells[cells.Count - 1 - index] : cells[index];

                var canvasGroup = GetItemCanvasGroup(item);

                // Any other tweens on the cell are stopped before its start scale and alpha are
                // set. Otherwise they would fight the sequence.
                item.DOKill();
                canvasGroup.DOKill();
                item.localScale = Vector3.one * scaleFrom;
                canvasGroup.alpha = isExpand ? 0f : 1f;

                var startTime = startDelay + index * ITEM_SCALE_STAGGER;
                _itemScaleSequence.Insert(startTime, item.DOScale(scaleTarget, ITEM_SCALE_DURATION)
                    .SetEase(ease));
                _itemScaleSequence.Insert(startTime, canvasGroup.DOFade(alphaTarget, ITEM_SCALE_DURATION));
            }

            // The callback is kept in a field so that an interrupting call can still deliver it.
            _itemScaleOnComplete = onComplete;
            _itemScaleSequence.OnComplete(() =>
            {
                // The field is cleared before the callback is invoked, so a later
                // KillItemScaleSequence cannot call it a second time.
                _itemScaleSequence = null;
                var callback = _itemScaleOnComplete;
                _itemScaleOnComplete = null;
                callback?.Invoke();
            });
        }

        /// <summary>停止右側圖標進出場動畫，並還原可見圖標的目前狀態。</summary>
        public void ResetItemScale()
        {
            KillItemScaleSequence();

            // Only cells that are visible now are reset. Cells provided later are reset in
            // ProvideData.
            var cells = GetCellsTopToBottom();
            for (var i = 0; i < cells.Count; i++)
            {
                ResetItemVisual(cells[i]);
            }
        }

        public bool HasAnyRedPoint()
        {
            if (_nowList == null)
            {
                return false;
            }

            for (int i = 0; i < _nowList.Count; i++)
            {
                if (_nowList[i] != null && _nowList[i].IsOpenRedPoint)
                {
                    return true;
                }
            }

            return false;
        }

        public void RegisterEvent(Action<MenuListInfo, Transform> data)
        {
            SelectGameTypeCallBack = data;
        }

        public void SetListBank(List<MenuListInfo> data)
        {
            infoListBank.SetListBankDatas(data);
            RefillData();
        }

        public GameObject GetObject(int index)
        {
            return _infoItemPool.Spawn().gameObject;
        }

        public void ProvideData(Transform transform, int idx)
        {
            // Pooled cells may come back collapsed or half-faded from an earlier animation, so
            // they are restored to full scale and opacity here.
            ResetItemVisual(transform);
            var item = transform.GetComponent<RightIconItem>();
            var data = infoListBank.GetListBankData(idx);
            // Runs on every provide so that a recycled cell gets the current selection callback
            // and click handler.
            item.Initialize();
            item.RegisterEvent(SelectGameTypeCallBack);
            item.ConfigureCell(data, idx);
        }

        public void ReturnObject(Transform trans)
        {
            var item = trans.GetComponent<RightIconItem>();
            _infoItemPool.Despawn(item);
        }

        public void RefillData()
        {
            _loopScrollRect.totalCount = infoListBank.GetListLength();
            _loopScrollRect.RefillCells(0, 0);
        }

        public void RefrashData()
        {
            _loopScrollRect.totalCount = infoListBank.GetListLength();
            _loopScrollRect.RefreshCells();
        }

        private CanvasGroup GetItemCanvasGroup(Transform cell)
        {
            var canvasGroup = cell.GetComponent<CanvasGroup>();
            if (canvasGroup == null)
            {
                // The CanvasGroup is added on first use, so the fade works even when the prefab
                // has none.
                canvasGroup = cell.gameObject.AddComponent<CanvasGroup>();
            }

            return canvasGroup;
        }

        private void ResetItemVisual(Transform cell)
        {
            cell.DOKill();
            cell.localScale = Vector3.one;

            var canvasGroup = GetItemCanvasGroup(cell);
            canvasGroup.DOKill();
            canvasGroup.alpha = 1f;
        }

        /// <summary>回傳「目前可見」的圖標陣列，順序為由上往下（與列表實際渲染順序一致）。</summary>
        private List<RectTransform> GetCellsTopToBottom()
        {
            _cellCache.Clear();

            if (_loopScrollRect == null || _loopScrollRect.content == null)
            {
                return _cellCache;
            }

            for (var i = 0; i < _loopScrollRect.content.childCount; i++)
            {
                var child = _loopScrollRect.content.GetChild(i) as RectTransform;
                // Inactive children, such as cells returned to the pool, are left out.
                if (child == null || !child.gameObject.activeSelf)
                {
                    continue;
                }

                _cellCache.Add(child);
            }

            // Sorted by descending local y, so the highest cell comes first.
            _cellCache.Sort((a, b) => b.localPosition.y.CompareTo(a.localPosition.y));
            return _cellCache;
        }

        private void KillItemScaleSequence()
        {
            // Kill(false) does not complete the sequence, so its OnComplete does not fire. The
            // saved callback is invoked below instead.
            _itemScaleSequence?.Kill(false);
            _itemScaleSequence = null;

            var callback = _itemScaleOnComplete;
            _itemScaleOnComplete = null;
            callback?.Invoke();
        }

        private void RebuildList()
        {
            var rect = GetComponent<RectTransform>();
            // The column is set to full height before the refill, so cells are laid out against
            // the whole viewport rather than a height left from a shorter list. It is then shrunk
            // to fit.
            rect.sizeDelta = new Vector2(RIGHT_SCROLL_WIDTH, RIGHT_SCROLL_MAX_HEIGHT);
            SetListBank(_nowList);
            ResizeScrollRect();
            _isListBuilt = true;
        }

        // 右邊欄於 10 個以內依 item 數貼緊內容
        private void ResizeScrollRect()
        {
            var rect = GetComponent<RectTransform>();

            if (_nowList.Count <= RIGHT_SCROLL_MAX_ITEM_COUNT)
            {
                // Up to ten icons, the height fits the content. The Vector3 converts to Vector2
                // and its z is dropped.
                rect.sizeDelta = new Vector3(RIGHT_SCROLL_WIDTH, GetContentHeight(_nowList.Count));
                return;
            }

            rect.sizeDelta = new Vector3(RIGHT_SCROLL_WIDTH, RIGHT_SCROLL_MAX_HEIGHT);
        }

        private float GetContentHeight(int count)
        {
            if (count <= 0)
            {
                return 0f;
            }

            // All cells are assumed to be as tall as the prefab.
            var itemHeight = _rightIconItem.GetComponent<RectTransform>().sizeDelta.y;
            var layout = _loopScrollRect.content.GetComponent<VerticalLayoutGroup>();

            if (layout == null)
            {
                return itemHeight * count;
            }

            // For example, with padding of 20 in total, spacing 5, item height 110 and three
            // icons, the height is 20 + 330 + 10 = 360.
            return layout.padding.vertical + itemHeight * count + layout.spacing * (count - 1);
        }
    }

}
