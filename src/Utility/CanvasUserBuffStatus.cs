/*
 * Buff canvas for the user side: on TableInit it takes the user player account, then runs the base
 * handling.
 */
using Utility.Singleton;

namespace Utility
{
    public class CanvasUserBuffStatus : CanvasBuffStatus
    {
        public override void OnEventTrigger(QUAMEDOR.GameEvent events)
        {
            if (events.Type == QUAMEDOR.GameEventType.TableInit)
            {
                _account = Singleton<GameData>.Inst.UserPlayerData.Account;
            }
            base.OnEventTrigger(events);
        }
    }
}
