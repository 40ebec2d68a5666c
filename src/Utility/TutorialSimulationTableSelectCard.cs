/*
 * Echoes a card-selection request back as a "table"/"selectCard" message with a single entry in
 * Players. Both entry points deserialize the request into UserSelectCard and copy its PosIDs into
 * that entry. Only the enemy path also records the selection in TutorialData.EnemySelectCard.
 */
using Cysharp.Threading.Tasks;
using QUAMEDOR;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Utility
{
    public class TutorialSimulationTableSelectCard
    {
        public JObject SimulationUser(JObject json)
        {
            // The request must carry PosIDs: if it is null, PosIDs.ToArray() in the builder throws
            // before any message is made.
            UserSelectCard message = json.ToObject<UserSelectCard>();

            JArray players = new JArray();
            players.Add(UserData(message.PosIDs));

            JObject resultJson = new JObject
            {
                ["t"] = "table",
                ["m"] = "selectCard",
                ["Players"] = players,
            };

            return resultJson;
        }

        public JObject SimulationEnemy(JObject json)
        {
            // The enemy request is read with the same UserSelectCard type as the user's request;
            // only the account and the stored state differ.
            UserSelectCard message = json.ToObject<UserSelectCard>();

            JArray players = new JArray();
            players.Add(EnemyData(message.PosIDs));

            JObject resultJson = new JObject
            {
                ["t"] = "table",
                ["m"] = "selectCard",
                ["Players"] = players,
            };

            return resultJson;
        }

        private JObject UserData(List<int> PosIDs)
        {
            return new JObject
            {
                ["Account"] = CacheData.Inst.SelfInfo.Account,
                ["PosIDs"] = JArray.FromObject(PosIDs.ToArray()),
            };
        }

        private JObject EnemyData(List<int> PosIDs)
        {
            JObject enemyData = new JObject();
            enemyData["Account"] = "Faker";
            enemyData["PosIDs"] = JArray.FromObject(PosIDs.ToArray());

            // Only the enemy's choice is stored in shared tutorial state; the user path changes
            // nothing in TutorialData.
            TutorialData.Inst.EnemySelectCard = PosIDs;

            return enemyData;
        }
    }
}
