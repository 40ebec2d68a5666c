/*
 * Drives one friend list row. Initialize looks up the name text and buttons once, SetData swaps in
 * a friend, and Refresh writes the name. The icon and delete buttons pass the current friend to
 * Detail and Delete, only when one is set. In manage mode delete hides and select shows, and
 * tapping select flips the choice mark and reports it through SelectChanged. Invite cooldowns sit
 * in one static map by player ID, shared by all rows.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.UI;

namespace Lobby
{
    /// <summary>
    /// One row of the friend list: icon, name, detail and delete buttons, and the select toggle of manage mode.
    /// Also keeps the per-player cooldown of friend fight invites.
    /// </summary>
    public class FriendItem : MonoBehaviour, ISelectableFriendCell
    {
        private const float InviteCooldownSeconds = 3f;
        /// <summary>
        /// Player ID to the realtimeSinceStartup value when invites open again; this file
        /// overwrites entries and never removes them.
        /// </summary>
        private static readonly Dictionary<int, float> _inviteCooldownEnd = new Dictionary<int, float>();

        public Action<FriendInfo> Detail;
        public Action<FriendInfo> Delete;
        public Action<FriendInfo, bool> SelectChanged;

        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();

        private Text _txtName;
        private GameObject _btnDelete;
        private GameObject _btnSelect;
        private GameObject _imgChoice;
        private FriendInfo _friendInfo;
        private bool _isSelected;

        public static bool IsInviteCoolingDown(int playerId)
        {
            // Example: marked at 100s, the end is 103s, so this is true at 101s and false from
            // 103s; an unmarked ID is false.
            return _inviteCooldownEnd.TryGetValue(playerId, out float end) && Time.realtimeSinceStartup < end;
        }

        public static void MarkInviteCooldown(int playerId)
        {
            // realtimeSinceStartup keeps running when timeScale is 0, so the 3 seconds pass even
            // while game time is paused.
            _inviteCooldownEnd[playerId] = Time.realtimeSinceStartup + InviteCooldownSeconds;
        }

        public void Initialize(LoopScrollRect parentScrollRect)
        {
            _txtName = Utility.Other.Utilities.Select(RootTransformCache, transform, "txt_Name").GetOrAddComponent<Text>();
            Utility.Other.Utilities.Select(RootTransformCache, transform, "btn_Icon").GetOrAddComponent<ClickEventWithSound>().OnClickCall = () => { if (_friendInfo != null) Detail?.Invoke(_friendInfo); };
            _btnDelete = Utility.Other.Utilities.Select(RootTransformCache, transform, "btn_Delete");
            _btnDelete.GetOrAddComponent<ClickEventWithSound>().OnClickCall = () => { if (_friendInfo != null) Delete?.Invoke(_friendInfo); };
            _btnSelect = Utility.Other.Utilities.Select(RootTransformCache, transform, "btn_Select");
            _imgChoice = Utility.Other.Utilities.Select(RootTransformCache, transform, "img_choice");
            if (_btnSelect != null)
                _btnSelect.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnSelect;
            SetSelectionState(false);
        }

        public void SetData(FriendInfo info)
        {
            _friendInfo = info;
            // A reused row must not carry the last friend's selection. Only the flag is cleared
            // here; SetSelectionState redraws the mark.
            _isSelected = false;
        }

        public void Refresh()
        {
            if (_friendInfo != null)
                _txtName.text = _friendInfo.NickName;
        }

        public void SetManageMode(bool isManage)
        {
            _btnDelete.SetActive(!isManage);
            if (_btnSelect != null)
                _btnSelect.SetActive(isManage);
        }

        public void SetSelectionState(bool isSelected)
        {
            _isSelected = isSelected;
            if (_imgChoice != null)
                _imgChoice.SetActive(_isSelected && _btnSelect != null && _btnSelect.activeSelf);
        }

        private void OnSelect()
        {
            if (_friendInfo == null) return;
            SetSelectionState(!_isSelected);
            SelectChanged?.Invoke(_friendInfo, _isSelected);
        }
    }
}
