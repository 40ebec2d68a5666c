/*
 * Drives the simulated opponent during the tutorial. It listens for tutorial simulation events and
 * answers them with delayed SendPacket events. Enemy skills follow a chain: a progress event waits
 * its time and asks for a release if the head queued release still matches; a release event sends
 * one hit packet per listed delay; a release-finish event removes that release from TutorialData
 * and starts the next one. Shared state lives in the TutorialData singleton and in
 * WaittingHitCount, which ResetTmpShield sets to -1 to stop pending hits. A self-rescheduling
 * Robot picks two grid cells for the enemy to select.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Event;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// Every delay here uses this component's destroy cancellation token, so pending work ends
    /// silently when the component is destroyed, because the OperationCanceledException is
    /// swallowed.
    /// </summary>
    public class EnemySkillMethod : BaseUIController, IEventListener<TutorialSimulationEvent>
    {
        /// <summary>
        /// Number of hits already sent in the current hit sequence; -1 means no sequence is active
        /// or it was stopped, and both WaittingHit and the ResetTmpShield case rely on that.
        /// </summary>
        private int WaittingHitCount;
        /// <summary>
        /// Used only by Robot to choose the left or the right half of the enemy grid.
        /// </summary>
        private System.Random random = new System.Random();

        public void OnEventTrigger(TutorialSimulationEvent events)
        {
            // Outside the tutorial, every event is ignored, including RobotAuto, so the robot loop
            // cannot start.
            if (!TutorialData.Inst.IsTutorial)
                return;
            switch (events.Type)
            {
                // The enemy simulation ignores these event types and acts only on the cases below.
                case TutorialSimulationEventType.ResetTutorial:
                case TutorialSimulationEventType.SendPacket:
                case TutorialSimulationEventType.DropCard:
                case TutorialSimulationEventType.UserSkillProgres:
                case TutorialSimulationEventType.UserSkillRelease:
                case TutorialSimulationEventType.UserSkillReleaseFinish:
                case TutorialSimulationEventType.EnemyCardInfoDelete:
                case TutorialSimulationEventType.EndTmpShield:
                    break;
                case TutorialSimulationEventType.EnemySkillProgres:
                    // Fire-and-forget: the handler returns at once and the delayed packet is sent
                    // later.
                    WaittingSkillProgresFinish(events.Time, events.ReleaseID).Forget();
                    break;
                case TutorialSimulationEventType.EnemySkillRelease:
                    WaittingHit(events.HitTime).Forget();
                    break;
                case TutorialSimulationEventType.EnemySelectCard:
                    EnemySelectCard(events.EnemySelectCardList, events.EnemySelectStart, events.EnemySelectFinish)
                        .Forget();
                    break;
                case TutorialSimulationEventType.EnemySkillReleaseFinish:
                    ReleaseFinish(events.Time, events.ReleaseID).Forget();
                    break;
                case TutorialSimulationEventType.RobotAuto:
                    // Starts the robot loop after 3 seconds; each Robot call schedules the next
                    // one 5 seconds later while IsTutorial is true.
                    Invoke("Robot", 3);
                    break;
                case TutorialSimulationEventType.StopTutorial:
                    // Cancelling the one pending call ends the loop, because Robot is only ever
                    // rescheduled from inside itself.
                    if (IsInvoking("Robot"))
                        CancelInvoke("Robot");

                    break;
                case TutorialSimulationEventType.CardInfoUpdate:
                    // Only enemy-side card updates (Self false) lead to a delayed card-info
                    // packet.
                    if (!events.Self)
                        WattingUpdateCard().Forget();
                    break;
                case TutorialSimulationEventType.ResetTmpShield:
                    // A running WaittingHit sees -1 after its current delay, skips that hit and
                    // stops.
                    if (!events.Self)
                        WaittingHitCount = -1;
                    break;
            }
        }

        /// <summary>
        /// Subscribing through EventMGR is what routes TutorialSimulationEvent to OnEventTrigger;
        /// UnregisterEvent undoes it.
        /// </summary>
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe(this);
        }

        /// <summary>
        /// Waits 100 ms, then asks for an enemy card-info packet.
        /// </summary>
        public async UniTaskVoid WattingUpdateCard()
        {
            try
            {
                var ct = this.GetCancellationTokenOnDestroy();
                await UniTask.Delay(100, cancellationToken: ct);
                var target = TargetMethod.TableCardInfo;
                // 16 equals the cell count of the 4x4 enemy grid. At that count a full-pause packet is
                // sent instead of a card-info update.
                if (TutorialData.Inst.EnemyCardInfo.Count == 16) target = TargetMethod.TableCardInfoPause;
                TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket, null, target);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }

        /// <summary>
        /// Simulates the enemy picking cards one at a time and stores the list in
        /// TutorialData.EnemySelectCard. Entries before startIndex go into the first packet without
        /// packets of their own. Example: list {5,6,9} with startIndex 1 sends [5,6], then 200 ms
        /// later [5,6,9]. With finish true it then sends the waiting-release packet, waits 200 ms,
        /// deletes the enemy card info and lets TutorialData start a queued skill.
        /// </summary>
        public async UniTaskVoid EnemySelectCard(List<int> selectList, int startIndex = 0, bool finish = true)
        {
            try
            {
                var ct = this.GetCancellationTokenOnDestroy();
                TutorialData.Inst.EnemySelectCard = selectList;
                var PosIDs = new JArray();
                var jsonObject = new JObject
                {
                    ["t"] = "enemy",
                    ["m"] = "selectCard",
                };
                // Pre-fills positions that were selected earlier, so the packets stay cumulative.
                for (var i = 0; i < startIndex && i < selectList.Count; i++)
                    PosIDs.Add(selectList[i]);

                for (var i = startIndex; i < selectList.Count; i++)
                {
                    PosIDs.Add(selectList[i]);
                    // Reassigned on every step so that each packet carries all positions selected
                    // so far.
                    jsonObject["PosIDs"] = PosIDs;
                    TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket, jsonObject,
                        TargetMethod.TableSelectCard);
                    await UniTask.Delay(200, cancellationToken: ct);
                }

                // With finish false, the selection stays recorded and no release sequence follows.
                if (!finish) return;

                TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket, null,
                    TargetMethod.TableSkillWaittingRelease);
                await UniTask.Delay(200, cancellationToken: ct);

                TutorialSimulationEvent.Trigger(TutorialSimulationEventType.EnemyCardInfoDelete);
                // UpdateSkillWattingRelese starts a queued enemy skill only if EnemySelectCard is
                // empty and no enemy skill is running.
                TutorialData.Inst.UpdateSkillWattingRelese();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }

        /// <summary>
        /// After the progress time, the release packet is sent only if the enemy is still in
        /// progress and the head queued release has the same ReleaseID. A timer left over from an
        /// earlier release therefore sends nothing.
        /// </summary>
        private async UniTaskVoid WaittingSkillProgresFinish(int time, int releaseID)
        {
            try
            {
                await UniTask.Delay(time, cancellationToken: this.GetCancellationTokenOnDestroy());

                var data = TutorialData.Inst;
                // The first entry in the dictionary's enumeration order is treated as the current
                // release.
                if (data.EnemyIsProgres && data.EnemyWaittingRelease.Count > 0)
                    if (data.EnemyWaittingRelease.ElementAt(0).Value.ReleaseID == releaseID)
                        TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket, null,
                            TargetMethod.TableSkillRelease);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }

        /// <summary>
        /// Sends one TableHit packet per entry, each after its own delay, so the delays add up.
        /// Example: {300, 200} gives hits at 300 ms and 500 ms. With an empty list nothing is sent
        /// and the counter stays 0.
        /// </summary>
        private async UniTaskVoid WaittingHit(List<int> hitTime)
        {
            try
            {
                var ct = this.GetCancellationTokenOnDestroy();

                WaittingHitCount = 0;
                foreach (var time in hitTime)
                {
                    // A stop that arrived during the previous delay makes the loop skip the
                    // remaining hits.
                    if (WaittingHitCount != -1)
                    {
                        await UniTask.Delay(time, cancellationToken: ct);
                        // Checked again after the wait, because ResetTmpShield may have set -1
                        // during the delay.
                        if (WaittingHitCount != -1)
                            TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket, null,
                                TargetMethod.TableHit);
                    }

                    if (WaittingHitCount == -1) break;
                    WaittingHitCount++;
                    // After the final hit the counter goes back to -1, marking the sequence as
                    // finished.
                    if (WaittingHitCount >= hitTime.Count) WaittingHitCount = -1;
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }

        /// <summary>
        /// Waits the release time plus 500 ms before finishing.
        /// </summary>
        private async UniTaskVoid ReleaseFinish(int time, int releaseID)
        {
            try
            {
                await UniTask.Delay(time + 500, cancellationToken: this.GetCancellationTokenOnDestroy());
                // If the release is no longer queued, the method only tries to start the next
                // queued release, under TutorialData's usual checks.
                if (!TutorialData.Inst.EnemyWaittingRelease.ContainsKey(releaseID))
                {
                    TutorialData.Inst.ResumeEnemyWaittingRelease();
                    return;
                }

                // Removes the finished release and clears the running and hit flags, so the side
                // counts as idle before the next release is chosen.
                TutorialData.Inst.EnemyWaittingRelease.Remove(releaseID);
                TutorialData.Inst.EnemyIsRunningSkill = false;
                TutorialData.Inst.EnemyIsWaittingHitFinish = false;

                if (TutorialData.Inst.EnemyWaittingRelease.Count > 0)
                {
                    // Marks the new head as running, then sends the waiting-release packet, which
                    // carries the ID of the finished release, and then the progress packet.
                    TutorialData.Inst.EnemyWaittingRelease.ElementAt(0).Value.IsRunning = true;
                    TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket, null,
                        TargetMethod.TableSkillWaittingRelease, releaseID: releaseID);
                    TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket, null,
                        TargetMethod.TableSkillProgres);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }

        /// <summary>
        /// Runs every 5 seconds during the tutorial. It skips its move while the user's HP is below
        /// half the maximum; integer division applies, so with max 101 the threshold is 50.
        /// </summary>
        private void Robot()
        {
            if (TutorialData.Inst.UserHP < TutorialData.Inst.UserHPMax / 2)
            {
                if (TutorialData.Inst.IsTutorial)
                    Invoke("Robot", 5);
                return;
            }
            // Next(0, 2) returns 0 or 1, so left and right are equally likely.
            var randomInt = random.Next(0, 2);
            switch (randomInt)
            {
                case 0:
                    // When no row qualifies, nothing is selected this round, but the loop still
                    // reschedules.
                    var left = FindSide(TutorialData.Inst.EnemyGrid, true);
                    if (left.HasValue)
                        EnemySelectCard(new List<int> { left.Value.sideStart, left.Value.sideEnd }).Forget();

                    break;
                case 1:
                    var right = FindSide(TutorialData.Inst.EnemyGrid, false);
                    if (right.HasValue)
                        EnemySelectCard(new List<int> { right.Value.sideStart, right.Value.sideEnd }).Forget();

                    break;
            }

            if (TutorialData.Inst.IsTutorial)
                Invoke("Robot", 5);
        }

        /// <summary>
        /// Scans rows top to bottom for a cell pair in columns 0/1 (left) or 2/3 (right) and
        /// returns the first match as flat indices y*cols+col. The cell with SkillID &gt; 0 comes
        /// first.
        /// </summary>
        private (int sideStart, int sideEnd)? FindSide(CardInfo[,] grid, bool searchLeft)
        {
            var rows = grid.GetLength(0);
            var cols = grid.GetLength(1);

            // Only these two columns of each half are checked.
            var skillCol = searchLeft ? 0 : 2;
            var emptyCol = searchLeft ? 1 : 3;

            for (var y = 0; y < rows; y++)
            {
                // Example for a left search on row 2 of a 4x4 grid: SkillID 7 at [2,0] and 0 at
                // [2,1] gives (8,9); if only [2,1] has a skill, the result is (9,8).
                var col0 = grid[y, skillCol];
                var col1 = grid[y, emptyCol];

                // Null cells count as -1; the reset grids use -1 too, and -1 never qualifies.
                var col0Skill = col0 == null ? -1 : col0.SkillID;
                var col1Skill = col1 == null ? -1 : col1.SkillID;

                // The partner cell must be non-null and have SkillID >= 0.
                if (col0Skill > 0 && col1Skill >= 0)
                {
                    var start = y * cols + skillCol;
                    var end = y * cols + emptyCol;
                    return (start, end);
                }

                // Mirror case: the skill is in the second column, so the returned order is swapped
                // and the skill cell still comes first.
                if (col1Skill > 0 && col0Skill >= 0)
                {
                    var start = y * cols + skillCol;
                    var end = y * cols + emptyCol;
                    return (end, start);
                }
            }

            return null;
        }
    }
}
