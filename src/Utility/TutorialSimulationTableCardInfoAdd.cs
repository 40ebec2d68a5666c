/*
 * Builds tutorial table messages with t "table" and m "cardInfo" in ModeState "Add", for the local
 * user, for the enemy, or for both in one Players array. Each public method calls
 * TutorialData.GetTime first, then asks UserData or EnemyData for one player entry. Those helpers
 * pass CardInfoMethod.AddRandomNumbers the side's card info, its 4x4 grid, a side flag (true for
 * the user, false for the enemy) and optional position and card lists. They also pass a callback
 * that turns the grid's occupied cells into CardInfo entries. Each entry then copies the shared
 * TutorialData.TimeArgs as its drop countdown.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Utility.Singleton;

namespace Utility
{
    public class TutorialSimulationTableCardInfoAdd
    {
        public JObject SimulationUser()
        {
            // GetTime runs before any player entry is built, so UserData and EnemyData read
            // TimeArgs only after this call.
            Singleton<TutorialData>.Inst.GetTime();

            var playersArray = new JArray();
            playersArray.Add(UserData());

            var simulation = new JObject
            {
                ["t"] = "table",
                ["m"] = "cardInfo",
                ["Players"] = playersArray,
            };
            return simulation;
        }

        public JObject SimulationEnemy()
        {
            Singleton<TutorialData>.Inst.GetTime();

            var playersArray = new JArray();
            playersArray.Add(EnemyData());

            var simulation = new JObject
            {
                ["t"] = "table",
                ["m"] = "cardInfo",
                ["Players"] = playersArray,
            };
            return simulation;
        }
        
        /// <summary>
        /// Both players go into one message, with the user at index 0 and the enemy at index 1.
        /// Each position list is paired with the card list of the same side.
        /// </summary>
        public JObject Simulation(List<int> userPosList, List<int> userCardList, List<int> enemyPosList, List<int> enemyCardList)
        {
            Singleton<TutorialData>.Inst.GetTime();

            var playersArray = new JArray();
            playersArray.Add(UserData(userPosList, userCardList));
            playersArray.Add(EnemyData(enemyPosList, enemyCardList));

            var simulation = new JObject
            {
                ["t"] = "table",
                ["m"] = "cardInfo",
                ["Players"] = playersArray,
            };
            return simulation;
        }
        
        /// <summary>
        /// With no position list, three is passed as the count and both lists are passed as null.
        /// With a position list, its Count becomes the count and both lists are passed through.
        /// defaultCardList is ignored whenever defaultPosList is null.
        /// </summary>
        private JObject UserData(List<int> defaultPosList = null, List<int> defaultCardList = null)
        {
            var CardInfoArray = new JArray();

            var cardInfoMethod = new CardInfoMethod();
            if (defaultPosList != null)
            {
               
                cardInfoMethod.AddRandomNumbers(defaultPosList.Count, Singleton<TutorialData>.Inst.UserCardInfo, Singleton<TutorialData>.Inst.UserGrid, (v) =>
                {
                    // The callback walks all 16 cells of the 4x4 grid in row-major order: index i
                    // maps to row i / 4 and column i % 4. For example, i = 6 is row 1, column 2,
                    // and that index is the position passed to CardInfo. Cells whose SkillID is -1
                    // are skipped.
                    for (var i=0;i<16;i++)
                    {
                        var row = i / 4;
                        var col = i % 4;
                        if (Singleton<TutorialData>.Inst.UserGrid[row, col].SkillID != -1)
                        {
                            CardInfoArray.Add(cardInfoMethod.CardInfo(i, Singleton<TutorialData>.Inst.UserGrid[row, col]));
                        }
                    }
                   
                },true,defaultPosList,defaultCardList);
            }
            else
            {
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
                },true,null,null);
            }
            
            

            // RemovePosIDs stays null in Add mode. CardInfoArray is the same array the callback
            // fills.
            var args = new JObject
            {
                ["Account"] = Singleton<CacheData>.Inst.SelfInfo.Account,
                ["ModeState"] = "Add",
                ["CardInfo"] = CardInfoArray,
                ["RemovePosIDs"] = null,
                ["DropCountdownTimeArgs"] = Singleton<TutorialData>.Inst.TimeArgs,
            };
            return args;
        }

        /// <summary>
        /// Mirrors UserData for the enemy side. It uses EnemyCardInfo and EnemyGrid, passes false
        /// as the side flag, and writes a fixed account string instead of the cached self account.
        /// </summary>
        private JObject EnemyData(List<int> defaultPosList = null, List<int> defaultCardList = null)
        {
            var CardInfoArray = new JArray();

            var cardInfoMethod = new CardInfoMethod();
            if (defaultPosList != null)
            {
                cardInfoMethod.AddRandomNumbers(defaultPosList.Count, Singleton<TutorialData>.Inst.EnemyCardInfo, Singleton<TutorialData>.Inst.EnemyGrid, (v) =>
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
                },false,defaultPosList,defaultCardList);
            }
            else
            {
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
                },false,null,null);
            }

            var args = new JObject
            {
                ["Account"] = "Faker",
                ["ModeState"] = "Add",
                ["CardInfo"] = CardInfoArray,
                ["RemovePosIDs"] = null,
                ["DropCountdownTimeArgs"] = Singleton<TutorialData>.Inst.TimeArgs,
            };
            return args;
        }
    }
}
