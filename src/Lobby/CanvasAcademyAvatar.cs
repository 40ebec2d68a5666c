/*
 * Shows the academy avatar picker, a looping scroll list of the player's lobby icons that have a
 * character skin, with the current icon first and highlighted. Open loads the prefab, initializes
 * it on first use (InitializeData hides it) and then calls Show, which rebuilds the list each
 * time. Picking a cell only moves the highlight. Confirm sends the self icon request when the pick
 * differs from the current icon, and Confirm, Cancel and the dim backdrop all restore the user
 * profile position and hide the canvas.
 */
using UnityEngine;
using UnityEngine.UI;
using Academy;
using Utility;
using Utility.Event;
using Utility.Localization;
using Utility.Other;
using Utility.UI;
using System.Collections.Generic;
using System.Linq;

namespace Lobby
{
    /// <summary>學院大頭照選單。沿用大廳大頭照清單與 self/icon 設定。</summary>
    public class CanvasAcademyAvatar : BaseUIController, IEventListener<LobbyEvent>
    {
        public const string ADDRESS = "Cav_AcademyAvatar.prefab";

        #region FIELD
        private const string CANCEL_KEY = "14";
        private const string CONFIRM_KEY = "71";

        private LoopScrollRect _scroll;
        private ScrollListController<AvatarEntry, AcademyAvatarCell> _list;
        private readonly List<int> _ids = new List<int>();
        private readonly List<AvatarEntry> _entries = new List<AvatarEntry>();
        private int _pickedId;
        private bool _isInitialized;

        private sealed class AvatarEntry
        {
            public readonly int Id;
            public AvatarEntry(int id) { Id = id; }
        }
        #endregion

        /// <summary>開啟大頭照選單（首次打開才初始化）。</summary>
        public static void Open()
        {
            LobbyCreate.Inst.CloneThemeMiniGame(ADDRESS, (GameObject instance) =>
            {
                CanvasAcademyAvatar view = instance != null ? instance.GetComponent<CanvasAcademyAvatar>() : null;
                if (view == null)
                {
                    Debug.LogError($"[AcademyAvatar] {ADDRESS} 載入失敗或根節點沒有 CanvasAcademyAvatar");
                    return;
                }
                // Initialization runs once per instance; later opens reuse the built list
                // controller and only refresh data in Show.
                if (!view._isInitialized) view.Initialize(null);
                view.Show();
            });
        }

        #region LIFE
        public void OnEventTrigger(LobbyEvent events)
        {
            // A disconnect hides an open picker through HideCanvas directly, without the position
            // change that Close makes.
            if (events.Type == LobbyEventType.Disconnect && IsShow)
                HideCanvas();
        }
        #endregion

        protected override void InitializeUI()
        {
            base.InitializeUI();

            _scroll = Select("Scroll").GetComponent<LoopScrollRect>();
            GameObject templateCell = Select("item_Avatar");
            // The template stays hidden and serves as the cell template under the same parent.
            templateCell.SetActive(false);
            // Each bind marks a cell as selected when its ID equals _pickedId, so rebinding after
            // a pick moves the highlight.
            _list = new ScrollListController<AvatarEntry, AcademyAvatarCell>(_scroll, templateCell,
                (cell, entry, idx) => cell.Bind(entry.Id, entry.Id == _pickedId, OnPick), templateCell.transform.parent, 0);
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            ClickEvent cancel = Select("btn_Cancel").GetComponent<ClickEvent>();
            if (cancel is ClickEventWithSound sfx) sfx.SoundType = SoundType.Cancel;
            cancel.OnClickCall = Close;

            Select("btn_Confirm").GetComponent<ClickEvent>().OnClickCall = OnConfirm;
            Select("img_Dim").GetComponent<ClickEvent>().OnClickCall = Close;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // Marking the canvas initialized and hiding it here keeps it invisible until Show
            // runs.
            _isInitialized = true;
            HideCanvas();
        }

        private void Show()
        {
            Select("txt_Title").GetComponent<Text>().text = AcademyText.ChangeAvatar;
            Select("btn_Cancel").GetComponentInChildren<Text>().text = LocalizationMGR.Inst.GetLocalizedString(CANCEL_KEY);
            Select("btn_Confirm").GetComponentInChildren<Text>().text = LocalizationMGR.Inst.GetLocalizedString(CONFIRM_KEY);
            CloseHintFlash.AttachIn(Select("ScaledContentWrapper").transform);

            // The pick starts at the current icon, so confirming without a change sends nothing.
            _pickedId = CacheData.Inst.SelfInfo.Icon;
            CollectIds();
            _list.SetData(_entries);
            CacheData.Inst.SetNowPosition(NowPosition.UserProfileIconSet);
            ShowCanvas();
        }

        /// <summary>大頭照 = 大廳 Icon 集合 ∩ 有角色外觀，並把目前照片置前；沿用大廳列表規則。</summary>
        private void CollectIds()
        {
            // Both lists are rebuilt from scratch on every Show; a null icon list leaves them
            // empty.
            _ids.Clear();
            _entries.Clear();

            int currentIcon = CacheData.Inst.SelfInfo.Icon;
            List<IconInfo> icons = CacheData.Inst.IconListInfo?.Icons;
            if (icons != null)
            {
                foreach (IconInfo icon in icons)
                {
                    if (CharacterTable.Inst.FindSkinByID(icon.ID) == 0) continue;  // 沒有角色外觀的大頭照不進冊
                    // Duplicate IDs are dropped, and the first occurrence wins.
                    if (_ids.Contains(icon.ID)) continue;

                    // Example: icons 3, 7, 5 with current icon 5 and no skin for 7 give the order
                    // 5, 3.
                    if (icon.ID == currentIcon)
                        _ids.Insert(0, icon.ID);
                    else
                        _ids.Add(icon.ID);
                }
            }

            foreach (int id in _ids)
                _entries.Add(new AvatarEntry(id));
        }

        private void OnPick(int id)
        {
            _pickedId = id;
            RefreshPick();
        }

        /// <summary>
        /// RefreshData rebinds the cells against the new _pickedId.
        /// </summary>
        private void RefreshPick() => _list.RefreshData();

        private void OnConfirm()
        {
            // Ignored when the canvas is not shown, so a repeated click after closing sends
            // nothing.
            if (!IsShow) return;

            if (_pickedId != CacheData.Inst.SelfInfo.Icon)
                ClientSend.Inst.SelfIcon(_pickedId, "");
            Close();
        }

        private void Close()
        {
            // Guarded by IsShow, so cancel, dim and confirm can all call Close without repeating
            // the position change.
            if (!IsShow) return;
            CacheData.Inst.SetNowPosition(NowPosition.UserProfile);
            HideCanvas();
        }
        #region TOOL
        private GameObject Select(string name) => Utilities.Select(RootTransformCache, transform, name);
        #endregion
    }
}
