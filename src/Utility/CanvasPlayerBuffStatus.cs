/*
 * Buff canvas for the enemy side: on TableInit it takes the enemy account and shifts the icon row
 * vertically by MonsterNameTool's layout offset before the base handling clears state.
 */
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    public class CanvasPlayerBuffStatus : CanvasBuffStatus
    {
        Vector2 _buffStatusBasePos;
        bool _isBasePosCached;

        public override void OnEventTrigger(QUAMEDOR.GameEvent events)
        {
            if (events.Type == QUAMEDOR.GameEventType.TableInit)
            {
                _account = Singleton<GameData>.Inst.EnemyPlayerData.Account;
                ApplyClubBossLayoutOffset();
            }
            base.OnEventTrigger(events);
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();
            if (_buffStatus != null)
            {
                _buffStatusBasePos = _buffStatus.anchoredPosition;
                _isBasePosCached = true;
            }
        }

        /// <summary>
        /// The offset is added to the position cached once in InitializeUI, not to the current one,
        /// so repeated TableInit events do not stack the shift.
        /// </summary>
        void ApplyClubBossLayoutOffset()
        {
            if (!_isBasePosCached || _buffStatus == null)
            {
                return;
            }
            _buffStatus.anchoredPosition = _buffStatusBasePos
                + new Vector2(0f, MonsterNameTool.GetLayoutOffsetY());
        }
    }
}
