/*
 * Passes the lobby target to each serialized button switch so the bottom bar reflects it, folding
 * mall targets into Shop first.
 */
using System.Collections.Generic;
using Utility;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    public class BottomLayoutButtonStatus : MonoBehaviour
    {
        [SerializeField]
        private List<MainButtonStatusSwitch> _mainButtonStatusSwitches;

        private LobbyTarget? _current;

        public void SetStatus(LobbyTarget target)
        {
            // 몰 대상은 거래소(LobbyTarget.Shop)로 정규화.
            if (MallRoom.IsMallTarget(target))
                target = LobbyTarget.Shop;

            // Only a repeated Shop is ignored; _current starts null so the first call always
            // applies, and any other target is re-applied even if unchanged.
            if (_current == target && target == LobbyTarget.Shop)
                return;

            _current = target;

            foreach (var bottomLayoutButtonStatus in _mainButtonStatusSwitches)
                bottomLayoutButtonStatus.SwitchOn(target);
        }
    }
}
