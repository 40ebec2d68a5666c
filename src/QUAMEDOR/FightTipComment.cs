/*
 * Turns a fight-tip packet into FightTip and shows a fading tip with the error code and message
 * whenever either is set.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using Utility;

namespace QUAMEDOR
{
    public class FightTipComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var info = data.ToObject<FightTip>();
            if (info.e != 0|| info.ErrString != "")
            {
                var str = $"E:{info.e}||ErrString:{info.ErrString}";
                TipEvent.Trigger(TipEventType.Fade, str);
            }
        }

        private void Tip(FightTip info)
        {
            GameEvent.Trigger(GameEventType.FightTip, QuitRoomType.Null, fightTip:info);
        }
    }

    /// <summary>
    /// A zero e with an empty ErrString means no error.
    /// </summary>
    [System.Serializable]
    public class FightTip
    {
        public int e = 0;
        public string ErrString = "";
        public List<int> CardPosIDs = new List<int>();
    }
}
