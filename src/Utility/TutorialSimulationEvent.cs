/*
 * Event payload for the tutorial simulation, broadcast through EventMGR. Trigger writes its
 * arguments into one static instance and sends it with SendNotify; listeners read the fields that
 * matter for the event's Type. Every field is assigned on each call, so a value left out falls
 * back to its default (null, 0, false, TutorialStart, or true for EnemySelectFinish) and never
 * carries over from an earlier event.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Utility.Event;

namespace Utility
{
    public struct TutorialSimulationEvent
    {
        /// <summary>
        /// JSON body of a packet; the calls shown for SendPacket pass it only for card selection
        /// and leave it null otherwise.
        /// </summary>
        public JObject Data;
        /// <summary>
        /// Tells a SendPacket event which packet to produce.
        /// </summary>
        public TargetMethod TargetMethod;
        public TutorialSimulationEventType Type;

        /// <summary>
        /// True for the user side; the enemy listener reacts to CardInfoUpdate and ResetTmpShield
        /// only when this is false.
        /// </summary>
        public bool Self;
        //---User
        public int UserHP;
        public int UserCharacterID;
        public int UserCharacterSkinID;
        public List<int> UserPosList;
        public List<int> UserCardList;
        public List<int> UserSkillList;
        //---
        
        //---Enemy
        public int EnemyHP;
        public int EnemyCharacterID;
        public int EnemyCharacterSkinID;
        public List<int> EnemyPosList;
        public List<int> EnemyCardList;
        public List<int> EnemySelectCardList;
        public List<int> EnemySkillList;

        /// <summary>
        /// Delay in milliseconds, used by the enemy progress and release-finish handlers.
        /// </summary>
        public int Time;
        /// <summary>
        /// Per-hit delays in milliseconds, each counted from the previous hit.
        /// </summary>
        public List<int> HitTime;
        /// <summary>
        /// Key into the waiting-release dictionaries of TutorialData.
        /// </summary>
        public int ReleaseID;
        
        /// <summary>
        /// How many leading entries of EnemySelectCardList were already selected; EnemySelectCard
        /// starts sending packets from this index.
        /// </summary>
        public int EnemySelectStart;
        public bool EnemySelectFinish;
        /// <summary>
        /// One shared instance that every Trigger call overwrites.
        /// </summary>
        private static TutorialSimulationEvent _event;

        /// <summary>
        /// Only type is required, so callers name just the fields they need.
        /// </summary>
        public static void Trigger(TutorialSimulationEventType type, JObject data = null,
            TargetMethod targetMethod = TargetMethod.TutorialStart, bool self = false,
            List<int> userPosList = null,
            List<int> userCardList = null,
            List<int> enemyPosList = null,
            List<int> enemyCardList = null,
            List<int> enemySelectCardList = null,
            int time = 0,
            List<int> hitTime = null,
            int releaseID = 0,
            List<int> userSkillList = null,
            List<int> enemySkillList = null,
            
            int userHP = 0,
            int userCharacterID = 0,
            int userCharacterSkinID = 0,
            int enemyHP = 0,
            int enemyCharacterID = 0,
            int enemyCharacterSkinID = 0,
            int enemySelectStart = 0,
            bool enemySelectFinish = true
        )
        {
            _event.Type = type;
            _event.EnemySelectStart = enemySelectStart;
            _event.EnemySelectFinish = enemySelectFinish;
            _event.Data = data;
            _event.TargetMethod = targetMethod;
            _event.Self = self;
            _event.UserPosList = userPosList;
            _event.UserCardList = userCardList;
            _event.EnemyPosList = enemyPosList;
            _event.EnemyCardList = enemyCardList;
            _event.EnemySelectCardList = enemySelectCardList;
            _event.Time = time;
            _event.HitTime = hitTime;
            _event.ReleaseID = releaseID;
            _event.UserSkillList = userSkillList;
            _event.EnemySkillList = enemySkillList;
            _event.UserHP = userHP;
            _event.UserCharacterID = userCharacterID;
            _event.UserCharacterSkinID = userCharacterSkinID;
            _event.EnemyHP = enemyHP;
            _event.EnemyCharacterID = enemyCharacterID;
            _event.EnemyCharacterSkinID = enemyCharacterSkinID;
            EventMGR.SendNotify(_event);
        }
    }
}
