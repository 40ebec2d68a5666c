using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Utility.Event;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// User-side counterpart of EnemySkillMethod: turns the player's tutorial skill events into
    /// timed SendPacket events (self = true) that stand in for server messages. Every event is
    /// ignored unless TutorialData.Inst.IsTutorial is set.
    /// </summary>
    public class UserSkillMethod : BaseUIController, IEventListener<TutorialSimulationEvent>
    {
        private int WaittingHitCount;

        public void OnEventTrigger(TutorialSimulationEvent events)
        {
            if (!TutorialData.Inst.IsTutorial)
                return;
            switch (events.Type)
            {
                case TutorialSimulationEventType.UserSkillProgres:
                    WaittingSkillProgresFinish(events.Time, events.ReleaseID).Forget();
                    break;
                case TutorialSimulationEventType.UserSkillRelease:
                    WaittingHit(events.HitTime).Forget();
                    break;
                case TutorialSimulationEventType.UserSkillReleaseFinish:
                    ReleaseFinish(events.Time, events.ReleaseID).Forget();
                    break;
                case TutorialSimulationEventType.CardInfoUpdate:
                    if (events.Self)
                        WattingUpdateCard().Forget();
                    break;
                case TutorialSimulationEventType.ResetTmpShield:
                    if (events.Self)
                        WaittingHitCount = -1;
                    break;
            }
        }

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
        /// 100 ms after the user's time-up: a full 4x4 grid sends a full pause, otherwise a card-info
        /// update for the user side.
        /// </summary>
        public async UniTaskVoid WattingUpdateCard()
        {
            try
            {
                await UniTask.Delay(100, cancellationToken: this.GetCancellationTokenOnDestroy());
                var target = TargetMethod.TableCardInfo;
                if (TutorialData.Inst.UserCardInfo.Count == 16) target = TargetMethod.TableCardInfoPause;
                TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket, null, target, true);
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
        /// After the cast time the release packet is sent, if the user's release at the head of
        /// the queue is still this one.
        /// </summary>
        private async UniTaskVoid WaittingSkillProgresFinish(int time, int releaseID)
        {
            try
            {
                await UniTask.Delay(time, cancellationToken: this.GetCancellationTokenOnDestroy());

                var data = TutorialData.Inst;
                if (data.UserIsProgres && data.UserWaittingRelease.Count > 0)
                    if (data.UserWaittingRelease.ElementAt(0).Value.ReleaseID == releaseID)
                        TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket, null,
                            TargetMethod.TableSkillRelease, true);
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
        /// Each hitTime entry is the delay since the previous hit; a reset (-1) drops the rest.
        /// </summary>
        private async UniTaskVoid WaittingHit(List<int> hitTime)
        {
            if (hitTime == null) return;
            try
            {
                var ct = this.GetCancellationTokenOnDestroy();

                WaittingHitCount = 0;
                foreach (var time in hitTime)
                {
                    if (WaittingHitCount != -1)
                    {
                        await UniTask.Delay(time, cancellationToken: ct);
                        if (WaittingHitCount != -1)
                            TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket, null,
                                TargetMethod.TableHit, true);
                    }

                    if (WaittingHitCount == -1) break;
                    WaittingHitCount++;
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
        /// Removes the finished release from the user's queue and starts the next one.
        /// </summary>
        private async UniTaskVoid ReleaseFinish(int time, int releaseID)
        {
            try
            {
                await UniTask.Delay(time + 500, cancellationToken: this.GetCancellationTokenOnDestroy());
                var data = TutorialData.Inst;
                if (!data.UserWaittingRelease.ContainsKey(releaseID))
                {
                    data.ResumeUserWaittingRelease();
                    return;
                }

                data.UserWaittingRelease.Remove(releaseID);
                data.UserIsRunningSkill = false;
                data.UserIsWaittingHitFinish = false;
                data.ResumeUserWaittingRelease();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }
    }
}
