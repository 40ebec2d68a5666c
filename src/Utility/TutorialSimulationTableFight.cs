/*
 * Builds the t "table", m "fight" message, which carries a five-minute round window and one entry
 * per player, user first and enemy second. GetTime is called before the entries copy
 * TutorialData.TimeArgs as their drop countdown. When TutorialData.IsAuto is set, each side's
 * entry is filled through CardInfoMethod.AddRandomNumbers with a count of 3 and positions 1, 2 and
 * 3. Otherwise CardInfo is an empty array.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Utility.Singleton;

namespace Utility
{
    public class TutorialSimulationTableFight
    {
        public JObject Simulation()
        {
            Singleton<TutorialData>.Inst.GetTime();

            var timeArgsArray = new JArray();
            // The round TimeArgs hold start, length and end in Unix milliseconds, so a start of
            // 1000000 gives [1000000, 300000, 1300000]. The L suffix makes the multiplication, and
            // the sum below, use 64-bit arithmetic.
            var time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var number = 5 * 60 * 1000L; //毫秒
            timeArgsArray.Add(time);
            timeArgsArray.Add(number);
            timeArgsArray.Add(time + number);
            var playersArray = new JArray();
            playersArray.Add(UserData());
            playersArray.Add(EnemyData());

            var simulation = new JObject
            {
                ["t"] = "table",
                ["m"] = "fight",
                ["TimeArgs"] = timeArgsArray,
                ["Players"] = playersArray,
            };
            return simulation;
        }

        /// <summary>
        /// Unlike the Add entries, this entry has no RemovePosIDs key. The callback lists occupied
        /// grid cells by row-major index and skips cells whose SkillID is -1.
        /// </summary>
        private JObject UserData()
        {
            var args = new JObject();

            var CardInfoArray = new JArray();

            if (Singleton<TutorialData>.Inst.IsAuto)
            {
                var cardInfoMethod = new CardInfoMethod();
                cardInfoMethod.AddRandomNumbers(3, Singleton<TutorialData>.Inst.UserCardInfo, Singleton<TutorialData>.Inst.UserGrid, (v) =>
                {
                    for (var i=0;i<16;i++)
                    {
                        var row = i / 4;
                        var col = i % 4;
                        if (Singleton<TutorialData>.Inst.UserGrid[row, col].SkillID != -1)
                        {
                            CardInfoArray.Add(cardInfoMethod.CardInfo(i, Singleton<TutorialData>.Inst.UserGrid[row, col]));
                        }
                    }
                },true, new List<int>{1,2,3},null);
            }
           
            args["Account"] = Singleton<CacheData>.Inst.SelfInfo.Account;
            args["ModeState"] = "Add";
            args["CardInfo"] = CardInfoArray;
            args["DropCountdownTimeArgs"] = Singleton<TutorialData>.Inst.TimeArgs;

            return args;
        }

        /// <summary>
        /// Enemy counterpart of UserData, using EnemyCardInfo, EnemyGrid, false as the side flag
        /// and a fixed account string.
        /// </summary>
        private JObject EnemyData()
        {
            var CardInfoArray = new JArray();

            if (Singleton<TutorialData>.Inst.IsAuto)
            {
                var cardInfoMethod = new CardInfoMethod();
                cardInfoMethod.AddRandomNumbers(3, Singleton<TutorialData>.Inst.EnemyCardInfo, Singleton<TutorialData>.Inst.EnemyGrid, (v) =>
                {
                    for (var i=0;i<16;i++)
                    {
                        var row = i / 4;
                        var col = i % 4;
                        if (Singleton<TutorialData>.Inst.EnemyGrid[row, col].SkillID != -1)
                        {
                            CardInfoArray.Add(cardInfoMethod.CardInfo(i, Singleton<TutorialData>.Inst.EnemyGrid[row, col]));
                        }
                    }
                },false, new List<int>{1,2,3},null);
            }
      

            var args = new JObject
            {
                ["Account"] = "Faker",
                ["ModeState"] = "Add",
                ["CardInfo"] = CardInfoArray,
                ["DropCountdownTimeArgs"] = Singleton<TutorialData>.Inst.TimeArgs,
            };

            return args;
        }
    }
}
