/*
 * Runs the dispatch character grid. Initialize connects a ScrollListController to the
 * LoopScrollRect on this object and supplies the refresh callback for each cell. SetListBank,
 * RefillData and RefreshData forward to that controller and do nothing until Initialize has run.
 * The callback reads SelectedID and SelectedCheck at refresh time, so callers change them and then
 * call RefreshData to redraw the selection.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;

namespace Lobby
{
    /// <summary>
    /// 「派遣選人」格線：以 LoopScrollRect 顯示角色清單，每格由 SocietiesDispatchCharacterItemActor
    /// 依 SocietiesDispatchCharacter 資料刷新，並依 SelectedID 判定選取態。
    /// </summary>
    public class SocietiesDispatchCharacterLoopScrollInitialize : MonoBehaviour
    {
        public GameObject CharacterItem;          // 單一角色卡 Prefab
        public Transform ItemSpawnTarget;         // 格的父層（Inspector 空時 fallback 自己）
        private LoopScrollRect _loopScrollRect;
        private ScrollListController<SocietiesDispatchCharacter, SocietiesDispatchCharacterItemActor> _list;

        /// <summary>目前選中的成員 CharacterID（0＝未選）；用於選取態判定。</summary>
        public long SelectedID { get; set; }
        /// <summary>點格 callback，參數為被點角色的 CharacterID。</summary>
        public Action<long> OnClickCharacter { get; set; }
        public Sprite SelectedCheck { get; set; }  // 「已選」角標 sprite（由呼叫端代入）；null 走選取框

        /// <summary>取得 LoopScrollRect 並建立清單控制器；每格刷新時初始化 cell、
        /// 代入角標 sprite 並以當次資料與選取態設定該格。</summary>
        public void Initialize()
        {
            // An unset spawn parent falls back to this object.
            if (ItemSpawnTarget == null)
            {
                ItemSpawnTarget = transform;
            }
            _loopScrollRect = GetComponent<LoopScrollRect>();
            _list = new ScrollListController<SocietiesDispatchCharacter, SocietiesDispatchCharacterItemActor>(
                _loopScrollRect,
                CharacterItem,
                (item, data, _) =>
                {
                    // Runs on every refresh; the cell ignores repeated calls once its fade setup
                    // has succeeded.
                    item.Initialize(_loopScrollRect);
                    item.SelectedCheck = SelectedCheck;
                    // A null data entry is never selected; the click goes through a lambda so
                    // OnClickCharacter is read when the click happens, not when the cell is bound.
                    item.ConfigureCell(data, data != null && data.CharacterID == SelectedID,
                        id => OnClickCharacter?.Invoke(id));
                },
                ItemSpawnTarget,
                9);
        }

        /// <summary>設定角色清單資料。</summary>
        public void SetListBank(List<SocietiesDispatchCharacter> data)
        {
            _list?.SetData(data);
        }

        public void RefillData()
        {
            _list?.RefillData();
        }

        /// <summary>原地刷新目前顯示的格（清單與選取維持）。</summary>
        public void RefreshData()
        {
            _list?.RefreshData();
        }
    }
}
