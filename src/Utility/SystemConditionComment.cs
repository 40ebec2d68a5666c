/*
 * Receives the flags that switch lobby systems on or off. Each successful reply is stored in
 * CacheData. When the Store flag is set, it requests the newbie gift list. It then raises the
 * SystemCondition lobby event and tries to start MallRoom's resident mode.
 */
using UnityEngine;
using Newtonsoft.Json.Linq;
using Lobby;

namespace Utility
{
    [System.Serializable]
    public class SystemConditionInfo
    {
        public int e;
        public string s;
        public string ErrString = "";
        public bool PassTicket;
        public bool FirstReserve;
        /// <summary>
        /// The character list flags arrive as a nested object with their own fields.
        /// </summary>
        public SystemConditionCharacterListInfo CharacterList;
        public bool Store;
        public bool LobbyLinkStore;
        public bool GachaPool;
        public bool GachaPoolRecord;
        public bool SkillEther;
        public bool CardRoomType0;
        public bool CardRoomType5;
        public bool CardRoomType;
        public bool NewbieTraining;
        public bool CampusTour;
        public bool ChapterCharacter;
    }
    [System.Serializable]
    public class SystemConditionCharacterListInfo
    {
        public bool Main;
        public bool SkillUplv;
        public bool Emoji;
        public bool TryOut;
        public bool Unlock;
        public bool Skin;
    }
    public class SystemConditionComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            string jsonString = data.ToString();
            SystemConditionInfo objectInfo = JsonUtility.FromJson<SystemConditionInfo>(jsonString);
            // A failed reply is dropped silently: nothing is cached and no event is raised.
            if (objectInfo.e == 0 && string.IsNullOrEmpty(objectInfo.ErrString))
            {
                // The first reply fills Before; every later reply overwrites After, so Before
                // keeps the first snapshot and After the latest one.
                if (Singleton.Singleton<CacheData>.Inst.SystemConditionInfo_Before == null)
                {
                    Singleton.Singleton<CacheData>.Inst.SystemConditionInfo_Before = objectInfo;
                }
                else
                {
                    Singleton.Singleton<CacheData>.Inst.SystemConditionInfo_After = objectInfo;
                }

                if (objectInfo.Store)
                {
                    // The gift list is requested only when Store is true.
                    Singleton.Singleton<ClientSend>.Inst.StoreNewbieGiftList();
                }

                LobbyEvent.Trigger(LobbyEventType.SystemCondition, LobbyTarget.None, StoreTarget.None, null, null, null, 0, 0f, null, true);
                // This call runs after the lobby event, on every successful reply.
                MallRoom.TryStartResident();
            }
        }
    }
}
