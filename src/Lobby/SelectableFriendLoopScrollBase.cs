/*
 * Keeps list selection as a set of account strings instead of on the cells, so it survives cell
 * recycling; each time a cell gets data, ProvideItemData reapplies manage mode and whether that
 * account is selected. Cells report toggles back through OnItemSelectChanged, and every change to
 * the set raises SelectStateChanged with whether any account is selected.
 */
using System.Collections.Generic;
using PolyAndCode.UI;
using UnityEngine;

namespace Lobby
{
    /// <summary>
    /// 好友管理列表基底（管理模式 + 選取）。
    /// </summary>
    public abstract class SelectableFriendLoopScrollBase<TItem> : FriendListLoopScrollBase<TItem>
        where TItem : MonoBehaviour, ISelectableFriendCell
    {
        public System.Action<bool> SelectStateChanged;
        public bool IsManageMode { get; private set; }

        private readonly HashSet<string> _selectedAccounts = new HashSet<string>();

        public override void SetListBank(List<FriendInfo> data)
        {
            infoListBank.SetListBankDatas(data);
            if (data == null || data.Count == 0)
            {
                _selectedAccounts.Clear();
            }
            else
            {
                HashSet<string> accounts = new HashSet<string>();
                foreach (var info in data)
                {
                    if (info != null)
                    {
                        accounts.Add(info.Account);
                    }
                }
                // Drops selections whose account is absent from the new data; for example selected
                // {A, B} and new data [B, C] leave {B}.
                _selectedAccounts.RemoveWhere(account => !accounts.Contains(account));
            }
            RefillData();
            NotifySelectStateChanged();
        }

        public void SetManageMode(bool isManage)
        {
            IsManageMode = isManage;
            // Selection is cleared both on entering and on leaving manage mode.
            _selectedAccounts.Clear();
            RefreshData();
            NotifySelectStateChanged();
        }

        public List<FriendInfo> GetSelectedInfos()
        {
            List<FriendInfo> result = new List<FriendInfo>();
            // Walks the list in order, so results follow list order, and an account appearing
            // twice yields both entries.
            for (int i = 0; i < infoListBank.GetListLength(); i++)
            {
                var info = infoListBank.GetListBankData(i);
                if (info != null && !string.IsNullOrEmpty(info.Account) && _selectedAccounts.Contains(info.Account))
                {
                    result.Add(info);
                }
            }
            return result;
        }

        public void ClearSelection()
        {
            _selectedAccounts.Clear();
            RefreshData();
            NotifySelectStateChanged();
        }

        protected override void ProvideItemData(TItem item, FriendInfo data)
        {
            item.SetData(data);
            item.Refresh();
            // SetManageMode must precede SetSelectionState, because the cell derives toggle
            // visibility from the state manage mode leaves behind; SetData has already reset the
            // cell's selection.
            item.SetManageMode(IsManageMode);
            bool isSelected = data != null && !string.IsNullOrEmpty(data.Account) && _selectedAccounts.Contains(data.Account);
            item.SetSelectionState(isSelected);
        }

        protected void OnItemSelectChanged(FriendInfo info, bool isSelected)
        {
            // Infos without an account cannot be tracked, so their toggles never reach the set.
            if (info == null || string.IsNullOrEmpty(info.Account))
            {
                return;
            }
            if (isSelected)
            {
                _selectedAccounts.Add(info.Account);
            }
            else
            {
                _selectedAccounts.Remove(info.Account);
            }
            NotifySelectStateChanged();
        }

        private void NotifySelectStateChanged()
        {
            SelectStateChanged?.Invoke(_selectedAccounts.Count > 0);
        }
    }
}
