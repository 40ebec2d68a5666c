/*
 * Handles the reply to a ready request. Success forwards the parsed UserReady payload as a
 * GameEvent. Failure sends out rejection events and shows the error as a fading tip. For
 * group-style card game types it also shows a message box and leaves the room.
 */
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Singleton;

namespace QUAMEDOR
{
    /// <summary>
    /// UserReady
    /// </summary>
    public class UserReadyComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            UserReady info = data.ToObject<UserReady>();
            // IsOK is not checked here: e equal to 0 with an empty ErrString counts as success.
            if (info.e == 0 && info.ErrString == "")
            {
                GameEvent.Trigger(GameEventType.UserReady, QuitRoomType.Null, info);
            }
            else
            {
                NormalMatchEvent.Trigger(NormalMatchEventType.ErorrReady);
                string content = $"E:{info.e}||ErrString:{info.ErrString}";

                TipEvent.Trigger(TipEventType.Fade, content);

                // The ClubRaceGroup ReadyRejected event is raised only when the card game type is
                // ClubRaceGroup. Every other type, including non-group modes, raises the
                // GroupMatch ReadyRejected event.
                bool MatchingClubRaceGroup = CacheData.Inst.GetCardGameType() == (int)RoomGameType.ClubRaceGroup ;
                if (MatchingClubRaceGroup)
                    ClubRaceGroupMatchEvent.Trigger(ClubRaceGroupMatchEventType.ReadyRejected);
                else
                    GroupMatchEvent.Trigger(GroupMatchEventType.ReadyRejected);

                if ( CacheData.Inst.GetCardGameType() == (int)RoomGameType.GroupMatch | MatchingClubRaceGroup)
                {
                    // The message box is not awaited, so QuitRoom fires immediately while the
                    // error box is still open.
                    ErrorMessage(content).Forget();
                    GameEvent.Trigger(GameEventType.QuitRoom);
                }
            }
        }

        async private UniTaskVoid ErrorMessage(string msg)
        {
            await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().ShowOKWindowResult("", msg);
        }
    }

    /// <summary>
    /// UserReady
    /// </summary>
    [Serializable]
    public class UserReady
    {
        public int e = 0;
        public string s = "";
        public bool IsOK = false;
        /// <summary>
        /// Stays null when the reply has no UseSkills entry.
        /// </summary>
        public List<List<int>> UseSkills;
        public string ErrString = "";
    }
}
