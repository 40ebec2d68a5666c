/*
 * Singleton that holds all mutable state of the simulated tutorial match: mode flags, each side's
 * HP, power and shield values, 4x4 card grids, card and selection lists, and queues of waiting
 * skill releases keyed by release ID. Reset methods restore a start state and refill the grids
 * with cells whose SkillID is -1. The resume and update methods start a side's first queued
 * release only when the game has started, no skill of that side is running and no cards are being
 * selected; they then send the waiting-release and progress packets through
 * TutorialSimulationEvent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Utility.Singleton;

namespace Utility
{
    public class TutorialData : Singleton<TutorialData>
    {
        /// <summary>
        /// -1 is the no-step value that Reset restores.
        /// </summary>
        public int TutorialStep = -1;
        public bool IsTutorialReset;
        public bool IsTutorial;
        public bool IsShowTutorialLoading;
        public bool IsAuto;
        public bool IsGameStart;
        /// <summary>
        /// Set while a delayed card-info packet is pending, so further WattingUpdateCard calls send
        /// nothing; Reset and ResetCardInfo clear it.
        /// </summary>
        public bool WattingUpdateCardInfo;
        public bool IsSide;
        /// <summary>
        /// Length of the drop window in milliseconds, used by GetTime.
        /// </summary>
        public int DropTime = 3000;
        /// <summary>
        /// Filled by GetTime as [now, DropTime, now + DropTime].
        /// </summary>
        public JArray TimeArgs = new();


        public int CardID = 1;
        public int SkillLevel = 1;
        public int CharacterLevel = 1;

        public int UserReleaseID;
        public bool UserAddCard;
        public int UserHPMax;
        public int UserHP;
        public bool IsUserUpLevel;
        public int UserPowerLevel;
        public int UserPowerPercent;
        public int UserShield;
        /// <summary>
        /// -1 is also the value that ResetUser restores.
        /// </summary>
        public int UserTmpShield = -1;
        public int UserReleaseSkillRank1;
        public int UserReleaseSkillRank2;
        public int UserTmpShieldType;
        public bool UserIsRunningSkill;
        public bool UserIsProgres;
        public bool UserIsWaittingHitFinish;
        public List<int> UserSkillList = new();
        /// <summary>
        /// Replaced by a fresh 4x4 grid of non-null cells in ResetUserCardInfo.
        /// </summary>
        public CardInfo[,] UserGrid = new CardInfo[4, 4];
        public List<int> UserCardInfo = new();
        public List<int> UserSelectCard = new();
        /// <summary>
        /// Keyed by release ID; the first entry in enumeration order is treated as the release
        /// being run.
        /// </summary>
        public Dictionary<int, WaittingRelease> UserWaittingRelease = new();

        public int EnemyReleaseID;
        public bool EnemyAddCard;
        public int EnemyHPMax;
        public int EnemyHP;
        public bool IsEnemyUpLevel;
        public int EnemyPowerLevel;
        public int EnemyPowerPercent;
        public int EnemyShield;
        public int EnemyTmpShield = -1;
        public int EnemyTmpShieldType;
        public bool EnemyIsRunningSkill;
        public bool EnemyIsProgres;
        public bool EnemyIsWaittingHitFinish;
        public List<int> EnemySkillList = new();
        /// <summary>
        /// Read by the enemy robot's FindSide as row-major, so the flat index is row*4+col.
        /// </summary>
        public CardInfo[,] EnemyGrid = new CardInfo[4, 4];
        public List<int> EnemyCardInfo = new();
        public List<int> EnemySelectCard = new();
        public Dictionary<int, WaittingRelease> EnemyWaittingRelease = new();

        public int CurrentSelectCounts;

        /// <summary>
        /// Full reset. Setting IsTutorial to false also makes the enemy listener ignore events and
        /// stops the robot from rescheduling.
        /// </summary>
        public void Reset()
        {
            IsGameStart = false;
            WattingUpdateCardInfo = false;
            CardID = 1;
            CurrentSelectCounts = 0;
            UserReleaseSkillRank1 = 0;
            UserReleaseSkillRank2 = 0;
            TutorialStep = -1;
            IsSide = false;
            IsTutorialReset = false;
            IsShowTutorialLoading = false;
            IsAuto = false;
            IsTutorial = false;
            ResetCardInfo();
            ResetUser();
            ResetEnemy();
        }

        /// <summary>
        /// Clears card state and release IDs for both sides but keeps HP, power and shield values.
        /// </summary>
        public void ResetCardInfo()
        {
            WattingUpdateCardInfo = false;
            CardID = 1;
            UserReleaseID = 0;
            EnemyReleaseID = 0;
            ResetUserCardInfo();
            ResetEnemyCardInfo();
        }

        public void ResetUser()
        {
            IsUserUpLevel = false;
            UserIsProgres = false;
            UserIsWaittingHitFinish = false;
            UserIsRunningSkill = false;
            UserHPMax = 0;
            UserHP = 0;
            UserPowerLevel = 0;
            UserPowerPercent = 0;
            UserShield = 0;
            UserTmpShield = -1;
            UserTmpShieldType = 0;
            UserSkillList = new List<int>();
        }

        /// <summary>
        /// Replaces the collections with new instances instead of clearing them. It then fills
        /// every grid cell with a CardInfo whose SkillID is -1, so no cell is null.
        /// </summary>
        private void ResetUserCardInfo()
        {
            UserAddCard = false;
            UserGrid = new CardInfo[4, 4];
            UserCardInfo = new List<int>();
            UserSelectCard = new List<int>();
            UserWaittingRelease = new Dictionary<int, WaittingRelease>();
            for (var row = 0; row < UserGrid.GetLength(0); row++)
            for (var col = 0; col < UserGrid.GetLength(1); col++)
            {
                UserGrid[row, col] = new CardInfo();
                UserGrid[row, col].SkillID = -1;
            }
        }

        /// <summary>
        /// Same as ResetUser for the enemy side; card state is left to ResetEnemyCardInfo.
        /// </summary>
        public void ResetEnemy()
        {
            IsEnemyUpLevel = false;
            EnemyIsProgres = false;
            EnemyIsWaittingHitFinish = false;
            EnemyIsRunningSkill = false;
            EnemyHPMax = 0;
            EnemyHP = 0;
            EnemyPowerLevel = 0;
            EnemyPowerPercent = 0;
            EnemyShield = 0;
            EnemyTmpShield = -1;
            EnemyTmpShieldType = 0;
            EnemySkillList = new List<int>();
        }

        private void ResetEnemyCardInfo()
        {
            EnemyAddCard = false;
            EnemyGrid = new CardInfo[4, 4];
            EnemyCardInfo = new List<int>();
            EnemySelectCard = new List<int>();
            EnemyWaittingRelease = new Dictionary<int, WaittingRelease>();
            for (var row = 0; row < EnemyGrid.GetLength(0); row++)
            for (var col = 0; col < EnemyGrid.GetLength(1); col++)
            {
                EnemyGrid[row, col] = new CardInfo();
                EnemyGrid[row, col].SkillID = -1;
            }
        }

        /// <summary>
        /// Example: with now = 1000 and DropTime 3000, TimeArgs becomes [1000, 3000, 4000].
        /// </summary>
        public void GetTime()
        {
            TimeArgs = new JArray();
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            TimeArgs.Add(now);
            TimeArgs.Add(DropTime);
            TimeArgs.Add(now + DropTime);
        }

        /// <summary>
        /// async void: the caller cannot await it. It records which side added a card. Only the
        /// first call while the flag is clear schedules a TableCardInfo packet 100 ms later; later
        /// calls only set their AddCard flag until the flag is cleared.
        /// </summary>
        public async void WattingUpdateCard(bool self)
        {
            if (self)
                UserAddCard = true;
            else
                EnemyAddCard = true;
            if (WattingUpdateCardInfo)
                return;
            WattingUpdateCardInfo = true;
            await UniTask.Delay(100);
            TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket, null,
                TargetMethod.TableCardInfo);
        }

        public void ResumeUserWaittingRelease()
        {
            if (IsGameStart == false)
                return;

            if (UserIsRunningSkill == true)
                return;
            // A release waits while cards are still being selected, and also when the queue is
            // empty.
            if (UserWaittingRelease.Count == 0 || UserSelectCard.Count > 0) return;
            UserIsRunningSkill = true;
            UserWaittingRelease.ElementAt(0).Value.IsRunning = true;

            // self true directs both packets at the user side; the enemy version uses the default
            // false.
            TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket, null,
                TargetMethod.TableSkillWaittingRelease, true);
            TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket, null,
                TargetMethod.TableSkillProgres, true);
        }

        /// <summary>
        /// The enemy counterpart of ResumeUserWaittingRelease, with the same checks.
        /// </summary>
        public void ResumeEnemyWaittingRelease()
        {
            if (IsGameStart == false)
                return;
            if (EnemyIsRunningSkill == true)
                return;
            if (EnemySelectCard.Count > 0)
                return;
            if (EnemyWaittingRelease.Count == 0)
                return;
            EnemyIsRunningSkill = true;
            EnemyWaittingRelease.ElementAt(0).Value.IsRunning = true;

            TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket, null,
                TargetMethod.TableSkillWaittingRelease);
            TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket, null,
                TargetMethod.TableSkillProgres);
        }

        /// <summary>
        /// Checks the user side first, then the enemy side. It waits 30 ms between the
        /// waiting-release and progress packets, so when the user branch runs, the enemy check
        /// happens about 30 ms later.
        /// </summary>
        public async void UpdateSkillWattingRelese()
        {
            if (IsGameStart == false)
                return;
            if (UserWaittingRelease.Count > 0 && UserSelectCard.Count == 0 && !UserIsRunningSkill)
            {
                UserIsRunningSkill = true;
                UserWaittingRelease.ElementAt(0).Value.IsRunning = true;
                TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket, null,
                    TargetMethod.TableSkillWaittingRelease, true);
                await UniTask.Delay(30);
                TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket, null,
                    TargetMethod.TableSkillProgres, true);
            }

            if (EnemyWaittingRelease.Count > 0 && EnemySelectCard.Count == 0 && !EnemyIsRunningSkill)
            {
                EnemyIsRunningSkill = true;
                EnemyWaittingRelease.ElementAt(0).Value.IsRunning = true;
                TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket, null,
                    TargetMethod.TableSkillWaittingRelease);
                await UniTask.Delay(30);
                TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket, null,
                    TargetMethod.TableSkillProgres);
            }
        }
    }
}
