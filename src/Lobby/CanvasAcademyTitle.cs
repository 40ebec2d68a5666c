/*
 * Lists the player's titles in a scrolling picker and equips the chosen one through
 * IAcademyTitleService. Open clones the prefab when AcademyTitle.Enabled is true, initializes it
 * once, stores the onEquipped callback and calls Query. Query fetches the list and calls Show only
 * when the reply succeeds. Show orders the entries as equipped, then owned, then not owned, and
 * fills one pooled row per entry from the hidden item_Title template. OnConfirm sends Equip for
 * the picked ID and passes the returned ID to the callback. The shared _queryVersion counter lets
 * Close discard replies that are still in flight, and _isSending blocks confirm and cancel during
 * a send.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Localization;
using Utility.Singleton;
using Utility.UI;

namespace Lobby
{
    /// <summary>
    /// [小工坊] 稱號選擇框。清單來自 IAcademyTitleService
    /// （TitleList：TitleID/IsOwned），依「目前裝備、已擁有、未擁有」排序；
    /// 確認後送 Equip。
    ///
    /// name="Cav_AcademyTitle.prefab"。
    /// </summary>
    public class CanvasAcademyTitle : BaseUIController, IEventListener<LobbyEvent>
    {
        public const string ADDRESS = "Cav_AcademyTitle.prefab";
        private const string CANCEL_KEY = "14";
        private const string CONFIRM_KEY = "71";

        /// <summary>
        /// 名稱右緣與右側狀態文字（或勾選圖示）左緣之間保留的距離。
        /// </summary>
        private const float NAME_GAP = 24f;

        private Transform _content;
        private ScrollRect _scroll;
        private GameObject _itemTemplate;
        /// <summary>
        /// Row pool kept across shows. For i below _entries.Count, _items[i] displays _entries[i];
        /// the rows beyond that are hidden.
        /// </summary>
        private readonly List<GameObject> _items = new List<GameObject>();
        /// <summary>
        /// Display order produced by CollectEntries: the equipped title first, then owned titles,
        /// then titles not owned.
        /// </summary>
        private readonly List<AcademyTitleEntry> _entries = new List<AcademyTitleEntry>();

        private static readonly Color OwnedColor = new Color32(0x35, 0x35, 0x35, 0xFF);
        private static readonly Color NotOwnedColor = new Color32(0x8B, 0x9D, 0xA3, 0xFF);
        private static readonly Color EquippedColor = new Color32(0x9E, 0x6E, 0x0A, 0xFF);

        /// <summary>
        /// Stays 0 when no owned entry matches reply.EquippedTitleID. In _pickedId, 0 likewise
        /// means nothing is picked.
        /// </summary>
        private int _equippedId;
        private int _pickedId;
        private bool _isInitialized;
        private bool _isSending;
        /// <summary>
        /// Incremented by Query and by Close. Each callback captures the value and drops its reply
        /// if the value has changed.
        /// </summary>
        private int _queryVersion;
        /// <summary>
        /// Replaced on every Open, so only the latest caller is notified.
        /// </summary>
        private Action<int> _onEquipped;

        /// <summary>
        /// 稱號功能開啟時 Clone Cav_AcademyTitle.prefab，首次開啟先初始化，
        /// 記下裝備成功的回呼後查詢稱號清單。
        /// </summary>
        public static void Open(Action<int> onEquipped)
        {
            if (!AcademyTitle.Enabled)
            {
                return;
            }
            Utility.Singleton.Singleton<LobbyCreate>.Inst.CloneThemeMiniGame(ADDRESS, o =>
            {
                CanvasAcademyTitle canvas = o != null ? o.GetComponent<CanvasAcademyTitle>() : null;
                if (canvas == null)
                {
                    Debug.LogError("[AcademyTitle] Cav_AcademyTitle.prefab 載入失敗或根節點沒有 CanvasAcademyTitle");
                    return;
                }
                if (!canvas._isInitialized)
                {
                    canvas.Initialize(null);
                }
                canvas._onEquipped = onEquipped;
                // The canvas becomes visible only through Show, after a successful reply. A failed
                // or missing service leaves it hidden.
                canvas.Query();
            });
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            // Goes through Close rather than OnCancel, so it closes even during a send and
            // invalidates the pending reply.
            if (events.Type == LobbyEventType.CloseCurrUI && IsShow)
            {
                Close();
            }
        }

        #region UI初始化 (壓框 Spec:#UI初始化)

        /// <summary>InitializeUI()：緩存範本內節點引用（壓框 Spec:#InitializeUI()）。</summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            _content = Select("Content").transform;
            _scroll = Select("Scroll").GetComponent<ScrollRect>();
            // prefab 內含的 item_Title 作為複製範本，本身隱藏。
            _itemTemplate = Select("item_Title");
            _itemTemplate.SetActive(false);
        }

        /// <summary>InitializeUIClickEvent()：繫結範本內元件的點擊委派（壓框 Spec:#InitializeUIClickEvent()）。Dim 點擊取消。</summary>
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            ClickEvent cancel = Select("btn_Cancel").GetComponent<ClickEvent>();
            ClickEventWithSound cancelSound = cancel as ClickEventWithSound;
            if (cancelSound != null)
            {
                cancelSound.SoundType = SoundType.Cancel;
            }
            cancel.OnClickCall = OnCancel;
            Select("btn_Confirm").GetComponent<ClickEvent>().OnClickCall = OnConfirm;
            Select("img_Dim").GetComponent<ClickEvent>().OnClickCall = OnCancel;
        }

        /// <summary>RegisterEvent()：訂閱大廳事件（壓框 Spec:#RegisterEvent()）。</summary>
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe(this);
        }

        /// <summary>UnregisterEvent()：退訂大廳事件（壓框 Spec:#UnregisterEvent()）。</summary>
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe(this);
        }

        /// <summary>InitializeData()：標記已初始化並隱藏本框（壓框 Spec:#InitializeData()）。</summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            _isInitialized = true;
            HideCanvas();
        }

        #endregion

        #region 主流程

        private void Query()
        {
            IAcademyTitleService service = AcademyTitle.Service;
            // With no service, nothing is queried and the canvas stays hidden.
            if (service == null)
            {
                return;
            }
            // Example: two quick opens give the first Query version 1 and the second version 2.
            // When the first reply arrives, 1 != 2, so it is dropped.
            int version = ++_queryVersion;
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            service.QueryList(reply =>
            {
                // EndWaiting fires before the version check, so every StartWaiting is balanced
                // even when the reply is discarded.
                WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                // Relies on Unity's overloaded equality to detect a destroyed component.
                if (this == null || version != _queryVersion)
                {
                    return;
                }
                if (reply == null || !reply.IsSuccess)
                {
                    Debug.LogError($"[AcademyTitle] 稱號清單查詢失敗 e={reply?.e} ErrString={reply?.ErrString}");
                    TipEvent.Trigger(TipEventType.Fade, AcademyText.LoadFailed);
                    return;
                }
                Show(reply);
            });
        }

        private void Show(AcademyTitleListReply reply)
        {
            Select("txt_Title").GetComponent<Text>().text = AcademyText.CollectionName("Title");
            Select("btn_Cancel").GetComponentInChildren<Text>().text =
                MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(CANCEL_KEY);
            Select("btn_Confirm").GetComponentInChildren<Text>().text =
                MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(CONFIRM_KEY);

            CloseHintFlash.AttachIn(Select("ScaledContentWrapper").transform);
            // Clears any send flag left over from a previous show.
            _isSending = false;

            CollectEntries(reply);
            // The pick starts at the current title, or at 0 when none is equipped.
            _pickedId = _equippedId;
            for (int i = 0; i < _entries.Count; i++)
            {
                // The pool only grows. For example, 5 entries on one show and 3 on the next leaves
                // rows 3 and 4 built but hidden.
                if (i >= _items.Count)
                {
                    _items.Add(Instantiate(_itemTemplate, _content));
                }
                SetItem(_items[i], _entries[i]);
            }
            for (int i = 0; i < _items.Count; i++)
            {
                _items[i].SetActive(i < _entries.Count);
            }
            RefreshPick();
            // A vertical normalized position of 1 scrolls the list back to the top.
            _scroll.verticalNormalizedPosition = 1f;
            Singleton<CacheData>.Inst.SetNowPosition(NowPosition.UserProfileIconSet);
            ShowCanvas();
        }

        private void CollectEntries(AcademyTitleListReply reply)
        {
            _entries.Clear();
            _equippedId = 0;
            List<AcademyTitleEntry> owned = new List<AcademyTitleEntry>();
            List<AcademyTitleEntry> locked = new List<AcademyTitleEntry>();
            // A null Titles list is treated as empty.
            foreach (AcademyTitleEntry entry in reply.Titles ?? new List<AcademyTitleEntry>())
            {
                // Null entries and IDs with no display name never appear in the list.
                if (entry == null || string.IsNullOrEmpty(AcademyTitle.DisplayName(entry.TitleID)))
                {
                    continue;
                }
                // Only an owned entry whose ID matches EquippedTitleID counts as equipped. If that
                // title is missing from the list or not owned, _equippedId stays 0.
                if (entry.IsOwned && entry.TitleID == reply.EquippedTitleID)
                {
                    _equippedId = entry.TitleID;
                    _entries.Add(entry);
                }
                else if (entry.IsOwned)
                {
                    owned.Add(entry);
                }
                else
                {
                    locked.Add(entry);
                }
            }
            // Within each group, the order of reply.Titles is kept.
            _entries.AddRange(owned);
            _entries.AddRange(locked);
        }

        private void SetItem(GameObject item, AcademyTitleEntry entry)
        {
            int id = entry.TitleID;
            bool isOwned = entry.IsOwned;
            item.name = id.ToString();
            Text name = item.transform.Find("txt_Name").GetComponent<Text>();
            name.text = AcademyTitle.DisplayName(id);
            name.color = isOwned ? OwnedColor : NotOwnedColor;
            Text state = item.transform.Find("txt_State").GetComponent<Text>();
            // The equipped row shows the equipped label, other owned rows show nothing, and rows
            // not owned show the not-owned label.
            state.text = id == _equippedId
                ? AcademyText.TitleEquipped
                : isOwned ? string.Empty : AcademyText.TitleNotOwned;
            state.color = id == _equippedId ? EquippedColor : NotOwnedColor;
            // 名稱寬度延展到狀態文字（無狀態時為勾選圖示）左緣前，保留 NAME_GAP。
            FitName(item.transform, name.rectTransform,
                string.IsNullOrEmpty(state.text) ? null : state.rectTransform);
            item.GetComponent<ClickEvent>().OnClickCall = () =>
            {
                if (!isOwned)
                {
                    // 點未持有的稱號：只提示尚未取得。
                    TipEvent.Trigger(TipEventType.Fade, AcademyText.TitleNotOwnedTip);
                    return;
                }
                // Tapping the picked title again clears the pick. For example, picked 7, tap 7,
                // and the pick becomes 0; confirming then sends Equip(0) unless 0 is already
                // equipped.
                _pickedId = _pickedId == id ? 0 : id;
                RefreshPick();
            };
        }

        /// <summary>
        /// 依右側元件（狀態文字，或沒有時的 img_Check）左緣計算名稱寬度：
        /// 由 anchorMin.x / anchoredPosition.x / sizeDelta.x / pivot.x 求出兩者左緣，
        /// 名稱寬度 = 右側左緣 - NAME_GAP - 名稱左緣（不小於 0）。
        /// </summary>
        private static void FitName(Transform item, RectTransform name, RectTransform state)
        {
            float width = ((RectTransform)item).rect.width;
            RectTransform anchor = state != null ? state : (RectTransform)item.Find("img_Check");
            // A left edge is parentWidth*anchorMin.x + anchoredPosition.x - sizeDelta.x*pivot.x.
            // Example: width 600, anchor 1, position -40, size 120, pivot 0.5 gives 500. A name at
            // anchor 0, position 30, pivot 0 starts at 30, so its width becomes 500 - 24 - 30 =
            // 446.
            float anchorLeft = width * anchor.anchorMin.x + anchor.anchoredPosition.x
                - anchor.sizeDelta.x * anchor.pivot.x;
            float nameLeft = width * name.anchorMin.x + name.anchoredPosition.x
                - name.sizeDelta.x * name.pivot.x;
            // The width is clamped at 0 when the right-hand element starts left of the name.
            name.sizeDelta = new Vector2(Mathf.Max(0f, anchorLeft - NAME_GAP - nameLeft),
                name.sizeDelta.y);
        }

        private void RefreshPick()
        {
            for (int i = 0; i < _entries.Count; i++)
            {
                // A pick of 0 highlights no row unless an entry has ID 0.
                bool picked = _entries[i].TitleID == _pickedId;
                Transform root = _items[i].transform;
                root.Find("img_Face").gameObject.SetActive(!picked);
                root.Find("img_FaceOn").gameObject.SetActive(picked);
                root.Find("img_Check").gameObject.SetActive(picked);
            }
        }

        /// <summary>確認：送出所選稱號的 Equip；與目前裝備相同則直接關閉。</summary>
        private void OnConfirm()
        {
            if (!IsShow || _isSending)
            {
                return;
            }
            // This also covers the case where no title is equipped and nothing is picked, since
            // both are 0.
            if (_pickedId == _equippedId)
            {
                Close();
                return;
            }
            IAcademyTitleService service = AcademyTitle.Service;
            if (service == null)
            {
                return;
            }
            _isSending = true;
            // Capturing the version means a Close during the send makes this reply be ignored.
            int version = _queryVersion;
            // Captured so the log reports the ID that was sent, even if _pickedId changes later.
            int picked = _pickedId;
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            service.Equip(picked, reply =>
            {
                WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                if (this == null || version != _queryVersion)
                {
                    return;
                }
                // Reached only when the reply is current; otherwise Close has already cleared the
                // flag.
                _isSending = false;
                if (reply == null || !reply.IsSuccess)
                {
                    Debug.LogError($"[AcademyTitle] 裝備稱號失敗 TitleID={picked} e={reply?.e} ErrString={reply?.ErrString}");
                    TipEvent.Trigger(TipEventType.Fade, AcademyText.ToggleFailed);
                    return;
                }
                // Reports the ID from the reply, not the locally picked one.
                _onEquipped?.Invoke(reply.EquippedTitleID);
                Close();
            });
        }

        /// <summary>取消鈕與 Dim：送出中不處理，否則關閉。</summary>
        private void OnCancel()
        {
            if (_isSending)
            {
                return;
            }
            Close();
        }

        /// <summary>關閉：作廢進行中的回應，回到 UserProfile 位置。</summary>
        private void Close()
        {
            if (!IsShow)
            {
                return;
            }
            // Invalidates any pending Query or Equip callback; those callbacks still fire
            // EndWaiting when they arrive.
            _queryVersion++;
            _isSending = false;
            Singleton<CacheData>.Inst.SetNowPosition(NowPosition.UserProfile);
            HideCanvas();
        }

        #endregion

        private GameObject Select(string name)
        {
            return Utility.Other.Utilities.Select(RootTransformCache, transform, name);
        }
    }
}
