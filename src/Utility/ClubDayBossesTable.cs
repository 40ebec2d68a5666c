/*
 * Defines the JSON shapes for club daily boss rows: a wrapper holding an ID and a Setting, plus
 * the boss fields that ClubDayBossTable filters and indexes.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    [Serializable]
    public class ClubDayBossParse
    {
        public int ID;
        public ClubDayBossClass Setting;
    }

    [Serializable]
    public class ClubDayBossClass
    {
        public int DAY_BOSS_ID;
        public int ROTATION_DAY;

        /// <summary>
        /// 怪物 ID；後端未填時為空/null，程式端容錯為 0
        /// </summary>
        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int MONSTER_ID;

        /// <summary>
        /// 關聯 SceneID；後端未填時為空/null，程式端容錯為 0
        /// </summary>
        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int SCENE_ID;
        public string ART_KEY;
        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int HINT_MSG_ID;
        public int PRIZE_C;
        public int PRIZE_B;
        public int PRIZE_A;
        public int PRIZE_S;
        /// <summary>
        /// ClubDayBossTable keeps a row only when this is exactly 1. Any other value, including 0
        /// from an omitted field, filters the row out.
        /// </summary>
        public int ENABLED;
    }
}
