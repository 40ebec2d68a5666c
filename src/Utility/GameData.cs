/*
 * Holds the state of the current match in a singleton: both players' data and skill lists, drop
 * and popup timings, buff and anomaly lookups, and load flags. SetTableInfo takes the server's
 * table-init data, splits the players into the local user and the enemy, applies BattleTest trial
 * skins, and converts SpacConf timings from milliseconds to seconds. It then loads the user's skin
 * assets, the enemy's assets, buffs and boards in sequence, raises the TableInit event, and
 * finally calls its callback. ClearData resets per-match fields, and QuitGameReset adds the deafen
 * and game-type resets.
 */
using System;
using System.Collections.Generic;
using Utility;
using Utility.Singleton;
using QUAMEDOR;
using UnityEngine;
using Cysharp.Threading.Tasks;
using Spine.Unity;

namespace Utility
{
    public class GameData : Singleton<GameData>
    {
        /// <summary>
        /// Both are replaced by the Player objects from TableInit, so changes made to them here,
        /// such as skin IDs or CharacterID, also show in info.Players.
        /// </summary>
        public Player EnemyPlayerData = new();
        public Player UserPlayerData = new();
        /// <summary>
        /// Holds the enemy's CharacterID when its Account is "Monster", else 0. It is set before
        /// LoadEnemy overwrites the monster's CharacterID.
        /// </summary>
        public int EnemyMonsterID;
        public bool UserEnableCharacter;
        /// <summary>
        /// The Player-prefixed fields, like PlayerSkillList, describe the enemy side, not the local
        /// user.
        /// </summary>
        public bool PlayerEnableCharacter;
        /// <summary>
        /// Replaced from SpacConf only when the packet sends a non-null list; ClearData leaves them
        /// as they are.
        /// </summary>
        public List<int> SettingAntiBreakConfig = new();
        public List<int> SettingInterruptionConfig = new();
        public List<int> SettingLineConfing = new();
        /// <summary>
        /// Two-entry lists in seconds; SetTableInfo overwrites both indexes from the packet's
        /// millisecond values.
        /// </summary>
        public List<float> selectDoneDropTime = new() { 0.5f, 0.15f };
        public List<float> dropDuration = new() { 0.5f, 0.15f };
        public float popDuration = 0.5f;
        public float tipDuration = 1f;
        public float blackHoleDuration = 0.1f;
        /// <summary>
        /// Copied from SpacConf without the division by 1000 that the duration fields get.
        /// </summary>
        public int DieTipTime;
        public GameObject DefaultIdle_1p;
        public GameObject DefaultIdle_2p;
        public Dictionary<int, BuffEffectInfo> BuffInfo = new();
        public Dictionary<int, List<BuffStackEffectInfo>> BuffStack = new();
        public Dictionary<string, AnomalyStateInfo> AnomalyInfo = new();
        public Dictionary<int, AudioClip> BuffSound = new();
        public HashSet<int> BuffSoundPlayedReleaseIDs = new();
        public int SkillCloneCount = 16;
        public int BuffCloneCount = 8;
        /// <summary>
        /// ClearData swaps in new dictionaries instead of clearing these, so code still holding the
        /// old ones keeps their contents.
        /// </summary>
        public Dictionary<int, BuffClass> UserKeepBuffReleaseID = new();
        public Dictionary<int, BuffClass> PlayerKeepBuffReleaseID = new();
        public Dictionary<int, AnomalyStateTimeInfo> AnomalyTimer = new();
        public Dictionary<int, List<string>> DicEffectLayerData = new();
        public Dictionary<int, CounterAttackInfo> CounterAttack = new();
        public Dictionary<string, int> VictoryPoseByTarget = new();
        public int SelectCardIndex = -1;
        public List<int> UserSkillList = new();
        public List<int> PlayerSkillList = new();
        public List<List<long>> OverTimeArgs = new();
        public bool MiddleLoadGameData1P = false;
        public bool MiddleLoadGameData2P = false;
        public bool BottomLoadGameData1P = false;
        public bool BottomLoadGameData2P = false;
        public bool TopLoadGameData1P = false;
        public bool TopLoadGameData2P = false;
        public bool IsStateLoadFinish;
        public bool IsDataLoadFinish;
        /// <summary>
        /// Passed as it stands to the background events in SetTableInfo; ClearData sets it back to
        /// 0.
        /// </summary>
        public int SceneID;
        public bool IsSendStart = false;
        public bool IsFriendPK = false;
        public TableInit TableInitInfo;
        public TableResult TableResultInfo;
        public TableFinishPve TableFinishPve;
        public TableFinishCDB TableFinishCDB;
        public long ClubDayBossID;  // 俱乐部每日首领ID
        public long ClubWeekBossID; // 俱乐部每周首领ID
        public List<TableResult> TableResultList = new();
        public TableFinish TableFinishInfo;
        public bool IsSendTableInit=false;
        public RoomPVEInfo RoomPVEInfo;

        /// <summary>
        /// Resets per-match flags, results and lookups. EnemyPlayerData, UserPlayerData, the skill
        /// lists, the timings, the setting lists and BuffInfo are left as they are.
        /// </summary>
        public void ClearData()
        {
            UserEnableCharacter = false;
            PlayerEnableCharacter = false;
            TableFinishPve = null;
            IsSendTableInit = false;
            TableInitInfo = null;
            TableResultInfo = null;
            TableFinishInfo = null;
            UserKeepBuffReleaseID = new Dictionary<int, BuffClass>();
            PlayerKeepBuffReleaseID = new Dictionary<int, BuffClass>();
            MiddleLoadGameData1P = false;
            MiddleLoadGameData2P = false;
            BottomLoadGameData1P = false;
            BottomLoadGameData2P = false;
            TopLoadGameData1P = false;
            TopLoadGameData2P = false;
            DefaultIdle_1p = null;
            DefaultIdle_2p = null;
            IsFriendPK = false;
            SelectCardIndex = -1;
            SceneID = 0;
            TableResultList.Clear();
            CounterAttack.Clear();
            BuffSoundPlayedReleaseIDs.Clear();
            DicEffectLayerData.Clear();
            AnomalyTimer.Clear();
        }

        /// <summary>
        /// ClearData runs first. A BattleTest game type is then switched back to Real, and
        /// BuffInfo, which ClearData keeps, is replaced last.
        /// </summary>
        public void QuitGameReset()
        {
            ClearData();
            DeafenController.Reset();

            if (Singleton<CacheData>.Inst.GetCardGameType() == (int)GameType.BattleTest)
            {
                Singleton<CacheData>.Inst.SetCardGameType((int)GameType.Real);
            }

            BuffInfo = new();
        }

        /// <summary>
        /// The three labels are tested in a fixed order, and a later hit overwrites an earlier one.
        /// A list holding the first and third labels yields the third, and no hit returns "".
        /// </summary>
        public string GetBuffType(List<string> dataList)
        {
            string result = "";
            if (dataList.Contains("暈眩")) result = "暈眩";
            if (dataList.Contains("睡眠")) result = "睡眠";
            if (dataList.Contains("冰凍")) result = "冰凍";
            return result;
        }

        /// <summary>
        /// Loads are chained: user assets, one frame, enemy assets, one frame, then buffs and
        /// boards start while TableInit is raised. cb runs once TableInit has been raised and buffs
        /// and boards have finished, whichever of these completes last.
        /// </summary>
        public void SetTableInfo(TableInit info, Action cb = null, Action beforeTableInit = null)
        {
            IsSendTableInit = true;
            bool tableInitNotified = false;
            bool buffAssetsReady = false;
            // Boards start as ready because a match may have none; the flag drops to false only
            // when BoardIds are present.
            bool boardAssetsReady = true;

            void TryRunFinalCallback()
            {
                if (!tableInitNotified || !buffAssetsReady || !boardAssetsReady)
                {
                    return;
                }

                cb?.Invoke();
            }

            // With no SelfInfo the account stays empty, so every player with a non-empty Account
            // falls into the enemy branch and UserPlayerData keeps its previous value.
            string account = "";

            if (Singleton<CacheData>.Inst.SelfInfo != null)
            {
                account = Singleton<CacheData>.Inst.SelfInfo.Account;
            }

            if (info.Players != null)
            {
                Player enemyData = null;

                foreach (var d in info.Players)
                {
                    if (d.Account == account)
                    {
                        UserPlayerData = d;

                        // 試玩覆蓋：僅加法（皮膚），並在非教學純戰鬥回放模式下執行
                        if (!Singleton<TutorialData>.Inst.IsTutorial
                            && !Singleton<CacheData>.Inst.EnterRecord)
                        {
                            // Skin precedence for the user is a valid BattleTest trial skin, then
                            // the equipped skin, then the packet's CharacterSkinID when both
                            // return 0. This is skipped in tutorials and with EnterRecord.
                            int trialSkinID = ResolveTrialSkinID(d.CharacterID);

                            if (trialSkinID == 0)
                            {
                                trialSkinID = Singleton<UserEditorHandler>.Inst
                                    .GetEquippedSkinID(d.CharacterID);
                            }

                            if (trialSkinID != 0)
                            {
                                UserPlayerData.CharacterSkinID = trialSkinID;
                            }
                        }

                        UserEnableCharacter = Singleton<ResourceService>.Inst
                            .CharacterEnableStatus(d.CharacterID);
                        UserSkillList = BuildSkillList(d.SkillIDs);
                    }
                    else
                    {
                        EnemyPlayerData = d;
                        EnemyMonsterID = d.Account == "Monster"
                            ? d.CharacterID
                            : 0;
                        // With several non-local players, the last one becomes both
                        // EnemyPlayerData and enemyData.
                        enemyData = d;
                        PlayerEnableCharacter = Singleton<ResourceService>.Inst
                            .CharacterEnableStatus(d.CharacterID);
                        PlayerSkillList = BuildSkillList(d.SkillIDs);
                    }
                }

                // Runs after the loop so that UserPlayerData.CharacterSkinID already holds its
                // final value.
                ApplyTrialEnemySkinID(enemyData);
            }

            if (info.SpacConf != null)
            {
                // Millisecond values become seconds, e.g. DropTime [500, 150] gives 0.5 and 0.15.
                // DropTime and SelectDoneDropTime need at least two entries.
                dropDuration[0] = info.SpacConf.WattingDropDuration.DropTime[0] / 1000f;
                dropDuration[1] = info.SpacConf.WattingDropDuration.DropTime[1] / 1000f;
                selectDoneDropTime[0] = info.SpacConf.WattingDropDuration.SelectDoneDropTime[0] / 1000f;
                selectDoneDropTime[1] = info.SpacConf.WattingDropDuration.SelectDoneDropTime[1] / 1000f;
                popDuration = info.SpacConf.WattingDropDuration.PopUp / 1000f;
                tipDuration = info.SpacConf.WattingDropDuration.TipTime / 1000f;
                blackHoleDuration = info.SpacConf.WattingDropDuration.BlackHoleAnimationTime / 1000f;
                DieTipTime = info.SpacConf.WattingDropDuration.DieTipTime;

                if (info.SpacConf.SettingLineConfig != null)
                {
                    SettingLineConfing = info.SpacConf.SettingLineConfig;
                }

                if (info.SpacConf.SettingInterruptionConfig != null)
                {
                    SettingInterruptionConfig = info.SpacConf.SettingInterruptionConfig;
                }

                if (info.SpacConf.SettingAntiBreakConfig != null)
                {
                    SettingAntiBreakConfig = info.SpacConf.SettingAntiBreakConfig;
                }
            }

            GameBackgroundEvent.Trigger(GameBackgroundEventType.StartBackground, SceneID, null);
            GameBackgroundEvent.Trigger(GameBackgroundEventType.LoadBG, SceneID, null);

            // This callback runs only after both the user's and the enemy's assets have loaded.
            LoadSkinInfo(() =>
            {
                IsDataLoadFinish = true;

                FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OnGameLoadFinish, 0);

                tableInitNotified = false;
                buffAssetsReady = false;
                boardAssetsReady = true;

                Singleton<BuffTool>.Inst.LoadBuff(info.SpacConf?.BuffConf, () =>
                {
                    buffAssetsReady = true;
                    TryRunFinalCallback();
                });

                // BoardIds 為空或為 null 時直接視為完成，避免阻塞 TableInit/final callback
                if (info.SpacConf?.BoardIds != null && info.SpacConf.BoardIds.Count > 0)
                {
                    boardAssetsReady = false;
                    Singleton<BoardTool>.Inst.LoadData(info.SpacConf.BoardIds, () =>
                    {
                        boardAssetsReady = true;
                        TryRunFinalCallback();
                    });
                }

                // Runs before the TableInit event so that its effects are visible to listeners.
                beforeTableInit?.Invoke();

                // Listeners such as CanvasSkillTest read the skin info loaded just above.
                GameEvent.Trigger(GameEventType.TableInit, QuitRoomType.Null, null, null, null, null, null, info);

                CanvasResultDataEvent.Trigger(CanvasResultDataEventType.TableInitSetData, info.Players);

                // Set last: if buffs and boards already finished synchronously, cb runs here;
                // otherwise the later load callback runs it.
                tableInitNotified = true;
                TryRunFinalCallback();
            });
        }

        /// <summary>
        /// Sends UserQuit only for a live match: not a File or Record game, not a tutorial, and not
        /// EnterRecord.
        /// </summary>
        public void QuitGame()
        {
            if (Singleton<CacheData>.Inst.GetCardGameType() != (int)GameType.File &&
                    Singleton<CacheData>.Inst.GetCardGameType() != (int)GameType.Record && !Singleton<TutorialData>.Inst.IsTutorial &&
                    !Singleton<CacheData>.Inst.EnterRecord)
            {
                Singleton<ClientSend>.Inst.UserQuit("");
            }
        }

        /// <summary>
        /// 從 TableInit.SkillIDs[i][0] 萃取每個技能槽的技能 ID，作為 GameSkinCacheData 預載入參數
        /// </summary>
        static List<int> BuildSkillList(List<List<int>> skillIDs)
        {
            var skillList = new List<int>(skillIDs?.Count ?? 0);

            if (skillIDs == null) return skillList;

            // Keeps only element 0 of each non-empty inner list, e.g. [[101, 2], [], [205, 1]]
            // becomes [101, 205]. A null input gives an empty list.
            foreach (var list in skillIDs)
            {
                if (list != null && list.Count > 0)
                {
                    skillList.Add(list[0]);
                }
            }

            return skillList;
        }

        /// <summary>
        /// Copies the user's final skin ID (trial, equipped or packet value) onto a non-monster
        /// BattleTest enemy, provided SkinTable has an entry for the enemy's character with that
        /// skin. Tutorials, EnterRecord and a skin of 0 leave the enemy unchanged.
        /// </summary>
        void ApplyTrialEnemySkinID(Player enemyData)
        {
            if (enemyData == null)
            {
                return;
            }

            if (Singleton<CacheData>.Inst.GetCardGameType() != (int)GameType.BattleTest)
            {
                return;
            }

            if (Singleton<TutorialData>.Inst.IsTutorial
                || Singleton<CacheData>.Inst.EnterRecord)
            {
                return;
            }

            if (enemyData.Account == "Monster")
            {
                return;
            }

            int trialSkinID = UserPlayerData.CharacterSkinID;
            if (trialSkinID == 0)
            {
                return;
            }

            // SkinTable is keyed by the decimal strings of the character ID and skin ID.
            if (Singleton<SkinTable>.Inst
                .FindDataByCharacterID(
                    string.Format("{0}", enemyData.CharacterID),
                    string.Format("{0}", trialSkinID)) == null)
            {
                return;
            }

            enemyData.CharacterSkinID = trialSkinID;
        }

        /// <summary>
        /// Returns the CacheData trial skin only when it is non-zero, the game is BattleTest, and
        /// SkinTable has it for this character; 0 means no trial skin.
        /// </summary>
        static int ResolveTrialSkinID(int characterID)
        {
            int trialSkinID = Singleton<CacheData>.Inst.TrialSkinID;
            if (trialSkinID == 0)
            {
                return 0;
            }

            if (Singleton<CacheData>.Inst.GetCardGameType() != (int)GameType.BattleTest)
            {
                return 0;
            }

            if (Singleton<SkinTable>.Inst
                .FindDataByCharacterID(
                    string.Format("{0}", characterID),
                    string.Format("{0}", trialSkinID)) == null)
            {
                return 0;
            }

            return trialSkinID;
        }

        /// <summary>
        /// When the cached user skin info already has the user's skin ID, loading is skipped.
        /// Otherwise every user-side asset is released and reloaded with the user's skill list. The
        /// check compares the skin ID only.
        /// </summary>
        void LoadSkinInfo(Action cb)
        {
            GameSkinInfo skinInfo = Singleton<GameSkinCacheData>.Inst.GetSkinInfo(true);

            if (skinInfo == null || skinInfo.SkinID != UserPlayerData.CharacterSkinID)
            {
                Singleton<GameSkinCacheData>.Inst.ReleaseAll(true);
                Singleton<GameSkinCacheData>.Inst.LoadAsset(
                    true,
                    UserPlayerData.CharacterID,
                    UserPlayerData.CharacterSkinID,
                    UserSkillList,
                    async () =>
                    {
                        // Waits one Update frame after the load before the enemy load begins.
                        await UniTask.DelayFrame(1, PlayerLoopTiming.Update);
                        LoadEnemy(cb);
                    }
                );
            }
            else
            {
                LoadEnemy(cb);
            }
        }

        /// <summary>
        /// Enemy assets are loaded every time, with no cache check. A "Monster" account always has
        /// its CharacterID replaced by 100902, and a "Faker" account only in a tutorial; each
        /// branch waits one frame before calling cb.
        /// </summary>
        void LoadEnemy(Action cb)
        {
            if (EnemyPlayerData.Account == "Monster")
            {
                EnemyPlayerData.CharacterID = 100902;

                Singleton<GameSkinCacheData>.Inst.LoadAsset(
                    false,
                    EnemyPlayerData.CharacterID,
                    EnemyPlayerData.CharacterSkinID,
                    PlayerSkillList,
                    async () =>
                    {
                        await UniTask.DelayFrame(1, PlayerLoopTiming.Update);
                        cb?.Invoke();
                    }
                );
            }
            else if (EnemyPlayerData.Account == "Faker")
            {
                if (Singleton<TutorialData>.Inst.IsTutorial)
                {
                    EnemyPlayerData.CharacterID = 100902;
                }

                Singleton<GameSkinCacheData>.Inst.LoadAsset(
                    false,
                    EnemyPlayerData.CharacterID,
                    EnemyPlayerData.CharacterSkinID,
                    PlayerSkillList,
                    async () =>
                    {
                        await UniTask.DelayFrame(1, PlayerLoopTiming.Update);
                        cb?.Invoke();
                    }
                );
            }
            else
            {
                Singleton<GameSkinCacheData>.Inst.LoadAsset(
                    false,
                    EnemyPlayerData.CharacterID,
                    EnemyPlayerData.CharacterSkinID,
                    PlayerSkillList,
                    async () =>
                    {
                        await UniTask.DelayFrame(1, PlayerLoopTiming.Update);
                        cb?.Invoke();
                    }
                );
            }
        }

        /// <summary>
        /// Maps the enemy's skin ID to a skin name through MonsterSkinConfig.
        /// </summary>
        public string MonsterSkin()
        {
            string skin = Singleton<MonsterSkinConfig>.Inst.MonsterSkin(EnemyPlayerData.CharacterSkinID);

            return skin;
        }
    }
}
