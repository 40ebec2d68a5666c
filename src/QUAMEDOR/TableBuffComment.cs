/*
 * Turns a buff-purchase packet into TableBuff and raises the TableBuff game event on success;
 * otherwise it shows the error code and message as a fading tip. BuffItems is a separate record
 * describing a single buff.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using UnityEngine;
using Utility;

namespace QUAMEDOR
{
    public class TableBuffComment : IPacketHandler
    {
        /// <summary>
        /// 購買buff道具
        /// </summary>
        public void Process(JObject data)
        {
            var info = data.ToObject<TableBuff>();
            // Success requires e equal to 0 and an empty ErrString; any other combination goes to
            // the error tip.
            if (info.e == 0 && info.ErrString == "")
            {
                GameEvent.Trigger(GameEventType.TableBuff, QuitRoomType.Null, tableBuff: info);
                return;
            }
            else
            {
                var str = $"E:{info.e}||ErrString:{info.ErrString}";
                TipEvent.Trigger(TipEventType.Fade, str);
            }

        }
    }

    [System.Serializable]
    public class TableBuff
    {
        public int e = 0;
        public string ErrString = "";
        public List<Player> Players = new List<Player>();
    }

    /// <summary>
    /// Per-buff data: the buff's ID, release ID, count, stack, status strings and two long time
    /// values, plus a sprite for display.
    /// </summary>
    [System.Serializable]
    public class BuffItems
    {
        public int BuffID = 0;
        public int BuffReleaseID = 0;
        public int Count = 0;
        public int Stack = 0;
        public List<string> Status = new List<string>();
        public long TimeDuration = 0;
        public long EndTime = 0;
        public Sprite SpriteState = null;
    }
}
