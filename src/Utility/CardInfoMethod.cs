/*
 * Fills and empties a tutorial's 4×4 card grids. Positions 0–15 map to row = pos / 4 and col = pos
 * % 4, and a SkillID of -1 marks an empty cell. AddRandomNumbers picks positions and skills
 * (random or preset), drops each card to the lowest free row in its column, and writes it into the
 * grid and the caller's occupied list. Remove compacts the chosen columns downward and rebuilds
 * TutorialData's occupied-position lists. Skills are drawn from rank-filtered lists in
 * TutorialData and classified through the SkillTable's SKILL_TYPE (10 versus anything else).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Utility.Singleton;

namespace Utility
{
    public class CardInfoMethod
    {
        /// <summary>
        /// One shared System.Random per instance, used for the left/right slot and for picking
        /// positions. Skill picks use UnityEngine.Random instead.
        /// </summary>
        private System.Random random = new System.Random();
        #region 寄放物件(讓美術方變更外觀)

        /// <summary>
        /// Produces one card's JSON: its position, SkillID and AttributesType from the given info,
        /// CardID fixed at 1, TimeArgs [0,0,0] and an empty Status array.
        /// </summary>
        public JObject CardInfo(int pos , CardInfo info)
        {
            JArray ja = new JArray();
            ja.Add(0);
            ja.Add(0);
            ja.Add(0);

            JObject jo = new JObject()
            {
                ["PosID"] = pos,
                ["CardID"] = 1,
                ["SkillID"] = info.SkillID,
                ["AttributesType"] = info.AttributesType,
                ["TimeArgs"] = ja,
                ["Status"] = new JArray()
            };

            return jo;
        }
        #endregion

        #region 新增(檢查)
        /// <summary>
        /// Places up to count cards and passes the placed positions to cb. It mutates data (the
        /// occupied positions) and grid, and bumps TutorialData.CardID for each card placed.
        /// Without defaultPosList the candidates are the free positions 0–15, chosen at random.
        /// With it, they are taken in list order.
        /// </summary>
        public void AddRandomNumbers(int count, List<int> data , CardInfo[,] grid , Action<List<int>> cb , bool self, List<int> defaultPosList = null, List<int> defaultCardList = null)
        {
            //檢測是否有設定位置 , 沒有設定位置則 0 - 15
            List<int> allPositions = new List<int>();
            // allPositions becomes the very list passed in, so the RemoveAt and Remove calls below
            // consume the caller's defaultPosList.
            if (defaultPosList != null)
                allPositions = defaultPosList;
            else
            {
                for (int i = 0; i < 16; i++)
                {
                    if (!data.Contains(i))
                        allPositions.Add(i);
                }
            }

            List<int> number = new List<int>();

            if (count != 0)
            {
                // random.Next(0, 3) gives 0, 1 or 2. In the random path, the loop pass whose i
                // equals it gets no skill, only a random attribute type. For example, with count 3
                // and a roll of 1, the second card gets skillID 0.
                int randomLeftOrRight = random.Next(0 , 3);
                for (int i = 0; i < count && allPositions.Count > 0; i++)
                {
                    int skillID = 0;
                    int type = 0;

                    if(defaultCardList != null) //有使用defaultCards 
                    {
                        var defaultCard = defaultCardList[i];
                        // Preset entries of 0 or 1 are taken as the attribute type with no skill.
                        // Any other value is a skill ID whose type comes from SKILL_TYPE: 10 gives
                        // 0 and anything else gives 1. An ID missing from the table leaves type 0.
                        switch (defaultCard)
                        {
                            case 0:
                                type = defaultCardList[i];
                                break;
                            case 1:
                                type = defaultCardList[i];
                                break;
                            default:
                                skillID = defaultCardList[i];
                                var defaultSkill = Singleton<SkillTable>.Inst.FindDataByID(skillID);
                                if (defaultSkill != null)
                                {
                                    if (defaultSkill.SKILL_TYPE == 10)
                                        type = 0;
                                    else
                                        type = 1;
                                }
                                break;
                        }
                    }
                    else
                    {
                        // Picks a skill at the side's current power level from that side's skill
                        // list. A rank with no codes returns -1, which then counts as a skill.
                        if (randomLeftOrRight != i)
                        {
                            if (self)
                                skillID = GetRandomCodeByRank(Singleton<TutorialData>.Inst.UserPowerLevel, Singleton<TutorialData>.Inst.UserSkillList);
                            else
                                skillID = GetRandomCodeByRank(Singleton<TutorialData>.Inst.EnemyPowerLevel, Singleton<TutorialData>.Inst.EnemySkillList);
                        }

                     
                        // Only a skill ID that is set gets its type from the table. Without one,
                        // type is 0 or 1 at random (Range's upper bound 2 is exclusive).
                        if (skillID != 0)
                        {
                            var val = Singleton<SkillTable>.Inst.FindDataByID(skillID);

                            if (val != null)
                            {
                                if (val.SKILL_TYPE == 10)
                                    type = 0;
                                else
                                    type = 1;
                            }
                        }
                        else
                            type = UnityEngine.Random.Range(0, 2);                   
                    }
                    
                    int randomPositionIndex = 0;
                    // Preset positions are always taken from index 0, so they are used in the
                    // order given.
                    if (defaultPosList == null)
                        randomPositionIndex = random.Next(allPositions.Count);
                 
                    int selectedPosition = allPositions[randomPositionIndex];
                    allPositions.RemoveAt(randomPositionIndex);

                    // 將位置轉換為行和列
                    int row = selectedPosition / 4;
                    // For example, position 13 gives row 3 and col 1.
                    int col = selectedPosition % 4;

                    // 找到最低的可用行
                    int availableRow = -1;
                    // Scans from the chosen row down to row 0 and keeps overwriting availableRow.
                    // It ends on the lowest empty cell, so cards fall toward row 0. For example,
                    // with rows 0 and 2 empty in that column and row 3 chosen, the card lands in
                    // row 0.
                    for (int r = row; r >= 0; r--)
                    {
                        if (grid[r, col].SkillID == -1)
                        {
                            availableRow = r;
                        }
                    }
                    
                    // When no cell at or below the chosen row is empty, a random pick repeats this
                    // pass with i--. A preset position is just skipped.
                    if (availableRow >= 0)
                    {
                        int finalPosition = availableRow * 4 + col;
                        // A landing position already in data places nothing, although the pass
                        // still counts toward count.
                        if (!data.Contains(finalPosition))
                        {
                            // In side mode the column decides the type: columns 0–1 are Left (type
                            // 0) and 2–3 are Right (type 1). A skill is then redrawn to match that
                            // type.
                            if(Singleton<TutorialData>.Inst.IsSide)
                            {
                                String dirction = GetSide(finalPosition);
                            
                                switch (dirction)
                                {
                                    case "Left":
                                        type = 0;
                                        break;
                                    case "Right":
                                        type = 1;
                                        break;
                                }

                                bool Taken = false;

                                if (skillID != 0)
                                {
                                    if (self)
                                    {
                                        skillID = GetRandomAttributesTypeSkill(Singleton<TutorialData>.Inst.UserPowerLevel, Singleton<TutorialData>.Inst.UserSkillList, type, Singleton<TutorialData>.Inst.IsUserUpLevel);
                                        // -2 means the rank had codes but none of the wanted type.
                                        // The retry uses rank 1 without the up-level flag's filter
                                        // widening, so it draws from rank-1 codes with the same
                                        // flag.
                                        if (skillID == -2)
                                            skillID = GetRandomAttributesTypeSkill(1, Singleton<TutorialData>.Inst.UserSkillList, type, Singleton<TutorialData>.Inst.IsUserUpLevel);
                                        Taken = true;
                                    }
                                    else
                                    {
                                        skillID = GetRandomAttributesTypeSkill(Singleton<TutorialData>.Inst.EnemyPowerLevel, Singleton<TutorialData>.Inst.EnemySkillList, type, Singleton<TutorialData>.Inst.IsEnemyUpLevel);
                                        if (skillID == -2)
                                            skillID = GetRandomAttributesTypeSkill(1, Singleton<TutorialData>.Inst.EnemySkillList, type, Singleton<TutorialData>.Inst.IsEnemyUpLevel);
                                        // On the enemy side any negative result becomes 0, so the
                                        // cell gets no skill.
                                        if (skillID < 0)
                                            skillID = 0;
                                    }
                                }

                                // A user card that got a redrawn skill clears IsUserUpLevel, so
                                // the exact-rank filter applies to one such draw. The enemy flag
                                // is cleared only on the branch where Taken is false.
                                if (self && Taken && Singleton<TutorialData>.Inst.IsUserUpLevel) 
                                    Singleton<TutorialData>.Inst.IsUserUpLevel = false;
                                else 
                                {
                                    if (!self && !Taken && Singleton<TutorialData>.Inst.IsEnemyUpLevel)
                                        Singleton<TutorialData>.Inst.IsEnemyUpLevel = false;
                                }
                            }

                            // The card is recorded in four places that must agree: the occupied
                            // list, the grid cell, the returned positions and the running CardID.
                            data.Add(finalPosition);
                            grid[availableRow, col].SkillID = skillID;
                            grid[availableRow, col].AttributesType = type;
                            grid[availableRow, col].CardID = Singleton<TutorialData>.Inst.CardID;
                            allPositions.Remove(finalPosition);
                            number.Add(finalPosition);
                            Singleton<TutorialData>.Inst.CardID++;
                        }
                    }
                    else
                    {
                        if(defaultPosList == null)
                            i--; // 沒有可用行，重新選擇位置
                    }
                }
            }
            // cb always runs, with an empty list when count is 0 or nothing could be placed.
            cb.Invoke(number);
        }

        /// <summary>
        /// Keeps codes whose value / 100000 equals rank (for example 290101 / 100000 = 2), leaves
        /// out 290102 and 390102, and returns one at random. It returns -1 with an error log when
        /// none remain.
        /// </summary>
        private int GetRandomCodeByRank(int rank, List<int> data)
        {
            List<int> rankCodes = data.Where(code => code / 100000 == rank).ToList();

            if (rankCodes.Contains(290102))
                rankCodes.Remove(290102);
            if (rankCodes.Contains(390102))
                rankCodes.Remove(390102);

            if (rankCodes.Count > 0)
            {
                return rankCodes[UnityEngine.Random.Range(0, rankCodes.Count)];
            }
            else
            {
                Debug.LogError($"無效的階級 {rank}，沒有找到對應的編號。");
                return -1;
            }
        }

        /// <summary>
        /// With isUplevel only codes of exactly rank are considered, otherwise every code of rank
        /// or lower. These are then filtered by type: type 0 keeps SKILL_TYPE 10 and any other type
        /// keeps the rest. It returns -1 when no code fits the rank and -2 when none fits the type.
        /// </summary>
        private int GetRandomAttributesTypeSkill(int rank , List<int> data , int attributesType , bool isUplevel)
        {
            List<int> rankCodes = new List<int>();
            if (isUplevel)
                rankCodes = data.Where(code => code / 100000 == rank).ToList();
            else
                rankCodes = data.Where(code => code / 100000 <= rank).ToList();

            if (rankCodes.Count > 0)
            {
                List<int> rankTypeCodes = new List<int>();
                foreach (var code in rankCodes)
                {
                    var val = Singleton<SkillTable>.Inst.FindDataByID(code);

                    if (attributesType == 0)
                    {
                        if (val.SKILL_TYPE == 10)
                        {
                            rankTypeCodes.Add(code);
                        }
                    }
                    else
                    {
                        if (val.SKILL_TYPE != 10)
                        {
                            rankTypeCodes.Add(code);
                        }
                    }
                }

                
                if (rankTypeCodes.Count > 0)
                    return rankTypeCodes[UnityEngine.Random.Range(0, rankTypeCodes.Count)];
                else
                    return -2;
            }
            else
            {
                Debug.LogError($"無效的階級 {rank}，沒有找到對應的編號。");
                return -1;
            }
        }

        /// <summary>
        /// Logs the grid's SkillIDs from row 3 down to row 0, so the top row is printed first.
        /// </summary>
        public void PrintGrid(List<int> data , CardInfo[,] grid)
        {
            for (int i = 3; i >= 0; i--)
            {
                string p = "";
                for (int j = 0; j < 4; j++)
                {
                    p += $"{grid[i, j].SkillID}|";
                }
                Debug.LogError(p);
            }
        }
        #endregion

        #region 消失(檢查)
        /// <summary>
        /// Clears the given positions from one side's grid and then rebuilds that side's occupied
        /// list from the compacted grid.
        /// </summary>
        public void Remove(List<int> removeNumber , bool self)
        {
            if (self)
            {
                RemoveId(Singleton<TutorialData>.Inst.UserGrid, removeNumber);
                CardInfoResult(Singleton<TutorialData>.Inst.UserGrid, true);
            }
            else
            {
                RemoveId(Singleton<TutorialData>.Inst.EnemyGrid, removeNumber);
                CardInfoResult(Singleton<TutorialData>.Inst.EnemyGrid, false);
            }
        }
        /// <summary>
        /// Removes the listed cells and compacts each column toward row 0, keeping order. For
        /// example, a column holding A,B,C,empty with index 4 (row 1, col 0) removed becomes
        /// A,C,empty,empty. Negative or out-of-range indices are ignored.
        /// </summary>
        private  void RemoveId(CardInfo[,] grid , List<int> indices)
        {
            int totalRows = grid.GetLength(0);
            int totalCols = grid.GetLength(1);

            // 集合：用於記錄需要消除的單位 (儲存列數)
            HashSet<int>[] columnsToRemove = new HashSet<int>[totalCols];
            
            // 初始化 columnsToRemove
            for (int col = 0; col < totalCols; col++)
            {
                columnsToRemove[col] = new HashSet<int>();
            }

            // 將需要消除的單位加入集合
            foreach (var index in indices)
            {
                if (index >= 0)
                {
                    int row = index / totalCols;
                    int col = index % totalCols;
                    
                    if (row >= 0 && row < totalRows && col >= 0 && col < totalCols)
                    {
                        columnsToRemove[col].Add(row);
                    }
                }
            }

            // 對每個列進行消除
            for (int col = 0; col < totalCols; col++)
            {
                // 臨時列表來保存保留的資料
                List<CardInfo> temp = new List<CardInfo>(totalRows);
                
                // 收集需要保留的單位
                for (int row = 0; row < totalRows; row++)
                {
                    // 如果這個位置不需要移除，則保留
                    if (!columnsToRemove[col].Contains(row))
                    {
                        CardInfo cardInfo = grid[row, col];
                        // Empty cells are dropped too, so gaps left below earlier cards close up
                        // as well.
                        if (cardInfo.SkillID != -1)
                        {
                            temp.Add(cardInfo);
                        }
                    }
                }

                // 將保留的單位上移到最底部的幾行
                int idx = 0;
                for (; idx < temp.Count; idx++)
                {
                    grid[idx, col] = temp[idx];
                }
                
                // 清空剩下的單位
                for (; idx < totalRows; idx++)
                {
                    // Freed cells get fresh CardInfo objects with SkillID -1, matching the empty
                    // marker the rest of this class checks.
                    grid[idx, col] = new CardInfo();
                    grid[idx, col].SkillID = -1;
                }
            }
        }
        /// <summary>
        /// Lists every non-empty cell as row * 4 + col in ascending order and stores the list as
        /// that side's card info.
        /// </summary>
        private void CardInfoResult(CardInfo[,] grid , bool self)
        {
            List<int> positions = new List<int>();

            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    if (grid[row, col].SkillID != -1) 
                    {
                        int position = row * 4 + col;
                        positions.Add(position);
                    }
                }
            }
            
            if(self)
            {
                Singleton<TutorialData>.Inst.UserCardInfo = new List<int>();
                Singleton<TutorialData>.Inst.UserCardInfo = positions;
            }
            else
            {
                Singleton<TutorialData>.Inst.EnemyCardInfo = new List<int>();
                Singleton<TutorialData>.Inst.EnemyCardInfo = positions;
            }
        }
        #endregion

        #region 實用方法
        /// <summary>
        /// Looks up the SkillID at a 0–15 position; for example, 9 reads row 2, col 1. An empty
        /// cell returns -1.
        /// </summary>
        public int GetSkillID(int number , bool self)
        {
            int skillID = 0;
            int row = number / 4;
            int col = number % 4;

            if(self)
                skillID = Singleton<TutorialData>.Inst.UserGrid[row, col].SkillID;
            else
                skillID = Singleton<TutorialData>.Inst.EnemyGrid[row, col].SkillID;

            return skillID;
        }
        #endregion

        /// <summary>
        /// Splits columns by index % cols: 0–1 are "Left" and 2–3 are "Right". For example, index 6
        /// gives 6 % 4 = 2, which is "Right".
        /// </summary>
        String GetSide(int index , int cols = 4)
        {
            if (index % cols > 1)
                return "Right";
            else
                return "Left";
        }
    }
}
