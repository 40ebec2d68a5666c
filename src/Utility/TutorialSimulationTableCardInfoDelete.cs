/*
 * Builds a t "table", m "cardInfo" message in ModeState "Delete" for one side, chosen by the self
 * flag. Simulation first sets the shared TutorialData.TimeArgs, then passes that side's selected
 * card list (UserSelectCard or EnemySelectCard) to UserData or EnemyData. Those helpers have
 * CardInfoMethod remove the selected positions. They then call AddRandomNumbers with a count of
 * zero, and its callback lists every remaining occupied cell. Finally they record the removed ids
 * and reset the selection list.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Utility.Singleton;

namespace Utility
{
    public class TutorialSimulationTableCardInfoDelete
    {
        public JObject Simulation(bool self)
        {
            var playersArray = new JArray();

            if (self)
            {
                // When the side's card info does not hold exactly 16 entries, TimeArgs is
                // overwritten with three -1 values and GetTime is not called. Either way, this
                // choice is made before the player entry copies TimeArgs.
                if (Singleton<TutorialData>.Inst.UserCardInfo.Count != 16)
                {
                    Singleton<TutorialData>.Inst.TimeArgs = new JArray() { -1, -1, -1,};
                }
                else
                {
                    Singleton<TutorialData>.Inst.GetTime();
                }
                
                playersArray.Add(UserData(Singleton<TutorialData>.Inst.UserSelectCard));
            }
            else
            {
                if (Singleton<TutorialData>.Inst.EnemyCardInfo.Count != 16)
                {
                    Singleton<TutorialData>.Inst.TimeArgs = new JArray() { -1, -1, -1,};
                }
                else
                {
                    Singleton<TutorialData>.Inst.GetTime();
                }
                
                playersArray.Add(EnemyData(Singleton<TutorialData>.Inst.EnemySelectCard));
            }

            var simulation = new JObject
            {
                ["t"] = "table",
                ["m"] = "cardInfo",
                ["Players"] = playersArray,
            };
            return simulation;
        }

        /// <summary>
        /// removeID must not be null, because ToArray is called on it to build RemovePosIDs. Remove
        /// runs before AddRandomNumbers, so the callback lists only the cells left after removal.
        /// </summary>
        private JObject UserData(List<int> removeID)
        {
            var CardInfoArray = new JArray();

            var cardInfoMethod = new CardInfoMethod();
            cardInfoMethod.Remove(removeID,true);
            
            cardInfoMethod.AddRandomNumbers(0, Singleton<TutorialData>.Inst.UserCardInfo, Singleton<TutorialData>.Inst.UserGrid, (v) =>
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

            // RemovePosIDs is copied from removeID through ToArray before the selection is reset
            // below. The reset assigns a new list rather than clearing the old one, so removeID,
            // which is that same list object, is left unchanged.
            var args = new JObject
            {
                ["Account"] = Singleton<CacheData>.Inst.SelfInfo.Account,
                ["ModeState"] = "Delete",
                ["CardInfo"] = CardInfoArray,
                ["RemovePosIDs"] = JArray.FromObject(removeID.ToArray()),
                ["DropCountdownTimeArgs"] = Singleton<TutorialData>.Inst.TimeArgs,
            };
            
            //清掉selectID
            Singleton<TutorialData>.Inst.UserSelectCard = new List<int>();
          
            return args;
        }
        
        

        /// <summary>
        /// Follows the same steps as UserData for the enemy. It passes false as the side flag to
        /// both Remove and AddRandomNumbers, uses the enemy grid and card info, writes a fixed
        /// account string, and resets EnemySelectCard afterwards.
        /// </summary>
        private JObject EnemyData(List<int> removeID)
        {
            var CardInfoArray = new JArray();

            var cardInfoMethod = new CardInfoMethod();
            cardInfoMethod.Remove(removeID,false);

            cardInfoMethod.AddRandomNumbers(0, Singleton<TutorialData>.Inst.EnemyCardInfo, Singleton<TutorialData>.Inst.EnemyGrid, (v) =>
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

            var args = new JObject
            {
                ["Account"] =  "Faker",
                ["ModeState"] = "Delete",
                ["CardInfo"] = CardInfoArray,
                ["RemovePosIDs"] = JArray.FromObject(removeID.ToArray()),
                ["DropCountdownTimeArgs"] = Singleton<TutorialData>.Inst.TimeArgs
            };
            
            //清掉selectID
            Singleton<TutorialData>.Inst.EnemySelectCard = new List<int>();
            
            return args;
        }
    }
}
