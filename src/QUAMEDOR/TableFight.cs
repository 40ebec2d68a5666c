/*
 * Turns a fight packet into TableFight. On success it stores the overtime arguments globally,
 * raises the TableFight game event and, outside the tutorial, plays the "appear" sound effect. An
 * error shows its code and message as a fading tip instead.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using Utility;

namespace QUAMEDOR
{
    public class TableFightComment : IPacketHandler
    {
        /// <summary>
        /// 回客戶端 戰力單位增或減
        /// </summary>
        public void Process(JObject data)
        {
            var info = data.ToObject<TableFight>();
            if (info.e == 0 && info.ErrString == "")
            {
                // Stored before the event fires, so listeners that read GameData see the new
                // values.
                Utility.GameData.Inst.OverTimeArgs = info.OverTimeArgs;
                GameEvent.Trigger(GameEventType.TableFight, QuitRoomType.Null, tableFight: info);
                if (!TutorialData.Inst.IsTutorial)
                {
                    // Sound is skipped while the tutorial runs, though the event still fires.
                    SoundEvent.Trigger(SoundEventType.SFX, SceneType.Game, SoundStateType.Normal, "appear");
                }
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
    public class TableFight
    {
        public int e = 0;
        public string ErrString = "";
        public List<Player> Players = new List<Player>();
        public List<long> TimeArgs = new List<long>();
        /// <summary>
        /// A list of lists of long values, copied as a whole into GameData.
        /// </summary>
        public List< List<long>> OverTimeArgs = new List<List<long>>();
    }


}
