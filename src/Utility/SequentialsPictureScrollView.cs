/*
 * Auto-advancing picture carousel built on FancyScrollView. On a complete SequentialsPictureEvent
 * with code 200 it clears itself, loads the entries into listBank, flattens their pictures into at
 * most limitCount pages and passes the entries to the companion ToggleScrollView. Selection
 * changes from SelectCell or from the scroller both go through UpdateSelection, which redraws
 * cells, syncs the toggles, notifies onSelectionChanged and restarts the countdown. The countdown
 * in DelayTimer waits on the shared cts, which DelayTimer, OnBeginDrag and OnDestroy each pass to
 * RefreshToken; when it finishes it selects the next page, wrapping to 0.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using FancyScrollView;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using Utility;
using Utility.Other;
using Utility.Event;

namespace Utility
{
    public class SequentialsPictureScrollView : FancyScrollView<PicInfo, Context>, IBeginDragHandler, IEventListener<SequentialsPictureEvent>
    {
        [SerializeField] Scroller scroller = default;
        [SerializeField] GameObject cellPrefab;
        /// <summary>
        /// Caps pages across all entries at 20, the same cap ToggleScrollView uses, so page and
        /// toggle counts match.
        /// </summary>
        private int limitCount = 20;
        protected override GameObject CellPrefab => cellPrefab;
        /// <summary>
        /// Lookup cache handed to Utilities.Select when finding img_lobby_ad_back.
        /// </summary>
        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();
        private GameObject img_lobby_ad_back;

        private CancellationTokenSource cts = new CancellationTokenSource();

        [SerializeField] private ToggleScrollView _toggleScrollView;

        private ListBank<SequentialsPictureInfo> listBank;

        private List<PicInfo> picInfos;
        
        /// <summary>
        /// Seconds between automatic page turns; Initialize sets it to 3, and zero or less turns
        /// auto-play off.
        /// </summary>
        private float autoPlayTime = 0f;
        
        private int totalPage = 0;
        
        private int curPage = 0;

        private Action<int> onSelectionChanged;

        #region 初始化
        void Awake()
        {
            Initialize();
        }

        void OnDestroy()
        {
            EventMGR.UnSubscribe<SequentialsPictureEvent>(this);
            UniTaskExtension.RefreshToken(ref cts);
        }

        /// <summary>
        /// 更新数据
        /// </summary>
        /// <param name="items"></param>
        public void UpdateData(IList<PicInfo> items)
        {
            UpdateContents(items);
            scroller.SetTotalCount(items.Count);
        }

        /// <summary>
        /// 设置点击回调
        /// </summary>
        /// <param name="callback"></param>
        public void OnSelectionChanged(Action<int> callback)
        {
            onSelectionChanged = callback;
        }

        /// <summary>
        /// 选中Cell
        /// </summary>
        /// <param name="index"></param>
        public void SelectCell(int index)
        {
            // Skips out-of-range indexes and the page already selected, so ScrollTo runs only on a
            // real change; the scroll takes 1 second with InQuad easing.
            if (index < 0 || index >= ItemsSource.Count || index == Context.SelectedIndex)
            {
                return;
            }

            UpdateSelection(index);
            scroller.ScrollTo(index, 1f, EasingCore.Ease.InQuad);
        }

        /// <summary>
        /// 拖拽开始
        /// </summary>
        /// <param name="eventData"></param>
        public void OnBeginDrag(PointerEventData eventData)
        {
            UniTaskExtension.RefreshToken(ref cts);
        }

        #endregion 初始化

        #region 网路回调 

        public void OnEventTrigger(SequentialsPictureEvent events)
        {
            switch (events.Type)
            {
                case SequentialsPictureEventType.OnSequentialsPictureComplete:
                    // Non-200 responses leave the current pages in place; on 200 the view is
                    // cleared first, then filled from the new data.
                    if (events.SequentialsPictureResponseData.code == 200)
                    {
                        ResetSequentialsPicture();
                        listBank.SetListBankDatas(events.SequentialsPictureResponseData.data);
                        SetPicInfos();
                        UpdateData(picInfos);

                        if (_toggleScrollView != null)
                        {
                            _toggleScrollView.OnToggleComplete(events.SequentialsPictureResponseData.data);
                        }
                    }

                    break;
                
                case SequentialsPictureEventType.OnSequentialsPictureFailed:
                    // Failure clears all pages, which shows img_lobby_ad_back.
                    ResetSequentialsPicture(); 
                    break;
            }
        }
        #endregion 网路回调 
        /// <summary>
        /// The initialized guard after base.Initialize makes repeat calls skip, so the event is
        /// subscribed only once; the scroller callbacks route scroll position and snap selection
        /// into this view.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();

            if (initialized)
            {
                return;
            }

            EventMGR.Subscribe<SequentialsPictureEvent>(this);

            listBank = new ListBank<SequentialsPictureInfo>();
            autoPlayTime = 3f;
            
            img_lobby_ad_back = Utilities.Select(RootTransformCache, transform, "img_lobby_ad_back");
            
            scroller.OnValueChanged(UpdatePosition);
            scroller.OnSelectionChanged(UpdateSelection);

            initialized = true;
        }

        /// <summary>
        /// Clears toggles and entries, then selects 0 against the current items before rebuilding;
        /// with the list empty, SetPicInfos shows the background image and sets totalPage to 0.
        /// </summary>
        private void ResetSequentialsPicture()
        {
            if (_toggleScrollView != null)
            {
                _toggleScrollView.ResetToggles();
            }
            
            listBank.InitListBankDataList();
            SelectCell(0);

            SetPicInfos();
            UpdateData(picInfos);
        }

        private void SetPicInfos()
        {
            if (listBank.LoopListBankDatas.Count == 0)
            {
                img_lobby_ad_back.SetActive(true);
            }
            else
            {
                img_lobby_ad_back.SetActive(false);
            }
            
            picInfos = new List<PicInfo>();

            // Entries are flattened in order; e.g. entries with 3 and 2 pictures give pages 0-2
            // from the first and 3-4 from the second, and pictures past the 20th are skipped.
            foreach (var sequentialsPictureInfo in listBank.LoopListBankDatas)
            {
                for (int i = 0; i < sequentialsPictureInfo.pic_info.Count; i++)
                {
                    if (picInfos.Count < limitCount)
                    {
                        picInfos.Add(sequentialsPictureInfo.pic_info[i]);
                    }
                }
            }

            totalPage = picInfos.Count;
            
            // Every data load restarts the countdown.
            AutoPlayChangePage();
        }

        /// <summary>
        /// Reached from SelectCell and from the scroller's selection callback; the early return
        /// avoids a second refresh for the same index but still restarts the countdown.
        /// </summary>
        void UpdateSelection(int index)
        {
            if (Context.SelectedIndex == index)
            {
                AutoPlayChangePage();
                return;
            }

            // The toggle view's SelectCell does not call back into this view, so syncing it here
            // cannot loop.
            Context.SelectedIndex = index;
            Refresh();
            
            if (_toggleScrollView != null)
            {
                _toggleScrollView.SelectCell(index);
            }

            onSelectionChanged?.Invoke(index);
            
            AutoPlayChangePage();
        }
        
        /// <summary>
        /// Counts defaultSec toward targetSec in one-second waits on cts.Token, so (3, 0) waits 3
        /// seconds; a cancelled token makes UniTask.Delay throw, so the page turn below is not
        /// reached.
        /// </summary>
        private async UniTaskVoid DelayTimer(float defaultSec, float targetSec, bool ignoreTimeScale = false)
        {
            UniTaskExtension.RefreshToken(ref cts);
            // The next page is counted from the page selected when the countdown started.
            curPage = Context.SelectedIndex;

            while (defaultSec > targetSec)
            {
                defaultSec--;
                await UniTask.Delay(1000, ignoreTimeScale, PlayerLoopTiming.Update, cts.Token);
            }

            while (targetSec > defaultSec)
            {
                defaultSec++;
                await UniTask.Delay(1000, ignoreTimeScale, PlayerLoopTiming.Update, cts.Token);
            }

            cts.Cancel();
            
            // Wraps at the end: with totalPage 5, page 4 goes to 0 and page 2 goes to 3. With one
            // page, curPage wraps to 0, which is already selected, so SelectCell returns early and
            // no new countdown starts.
            if (curPage < (totalPage - 1))
            {
                curPage = (curPage + 1);
            }
            else
            {
                curPage = 0;
            }
            
            SelectCell(curPage);
            
            // SelectCell already synced the toggles through UpdateSelection, so this call normally
            // returns early because the toggle view holds the same index.
            if (_toggleScrollView != null)
            {
                _toggleScrollView.SelectCell(curPage);
            }
        }

        private void AutoPlayChangePage()
        {
            // Forget discards the returned task; each call replaces the previous countdown's token
            // inside DelayTimer.
            if(autoPlayTime > 0)
                DelayTimer(autoPlayTime, 0).Forget();
        }
        
    }
}
