/*
 * While a tutorial is active, this controller answers tutorial simulation events by building fake
 * server packets and passing them to the packet handler as Simulation traffic, so the fight screen
 * runs without a real server. OnEventTrigger routes each event type: SendPacket events reach
 * SimulationPacket, which picks the packet builder for the TargetMethod and the user or enemy
 * side. The tutorial state is shared through the TutorialData singleton, whose IsGameStart flag
 * gates most packets. It is set by the TableInit packet and cleared by TableResult. Several steps
 * raise further simulation events themselves, so one event can set off a chain of packets.
 */
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Event;
using Utility.Singleton;

namespace Utility
{
    public class CanvasTutorialSimulation : BaseUIController, IEventListener<TutorialSimulationEvent>
    {
        #region Event
        /// <summary>
        /// Does nothing unless TutorialData says a tutorial is running. Events raised while
        /// IsTutorial is false are simply dropped, including ResetTutorial.
        /// </summary>
        public void OnEventTrigger(TutorialSimulationEvent events)
        {
            if (Singleton<TutorialData>.Inst.IsTutorial)
            {
                switch(events.Type)
                {
                    case TutorialSimulationEventType.LoadFinish:
                        // A table is only set up when LoadFinish arrives while TutorialStep is -1.
                        // Any other step value leaves the loaded scene without an init packet.
                        if (Singleton<TutorialData>.Inst.TutorialStep == -1)
                            TableInit();
                        break;
                    case TutorialSimulationEventType.SendPacket:
                        SimulationPacket(events.TargetMethod, events);
                        break;
                    case TutorialSimulationEventType.ResetTutorial:
                        Singleton<TutorialData>.Inst.Reset();
                        break;
                    case TutorialSimulationEventType.EnemyCardInfoDelete:
                        // The delete builder gets false here, while the user release-skill path
                        // passes true. The same "table|cardInfo" route therefore serves both
                        // additions and deletions.
                        TutorialSimulationTableCardInfoDelete tsttcid = new TutorialSimulationTableCardInfoDelete();
                        SendPacket("table|cardInfo", tsttcid.Simulation(false));
                        break;
                    case TutorialSimulationEventType.EndTmpShield:
                        // Clearing a temporary shield sets that side's TmpShield to -1. When
                        // skills are waiting to be released, only an event whose ReleaseID matches
                        // the first waiting entry clears it. An event for any other release leaves
                        // the shield in place.
                        if (events.Self)
                        {
                            if (Singleton<TutorialData>.Inst.UserWaittingRelease.Count > 0)
                            {
                                // ElementAt(0) takes the first entry in the collection's
                                // enumeration order. Its Value carries the ReleaseID being
                                // compared.
                                var userWaitting = Singleton<TutorialData>.Inst.UserWaittingRelease.ElementAt(0);
                                if (events.ReleaseID == userWaitting.Value.ReleaseID)
                                    Singleton<TutorialData>.Inst.UserTmpShield = -1;
                            }
                            else
                                Singleton<TutorialData>.Inst.UserTmpShield = -1;
                        }
                        else
                        {
                            if (Singleton<TutorialData>.Inst.EnemyWaittingRelease.Count > 0)
                            {
                                var enemyWaitting = Singleton<TutorialData>.Inst.EnemyWaittingRelease.ElementAt(0);
                                if (events.ReleaseID == enemyWaitting.Value.ReleaseID)
                                    Singleton<TutorialData>.Inst.EnemyTmpShield = -1;
                            }
                            else 
                                Singleton<TutorialData>.Inst.EnemyTmpShield = -1;
                        }
                        break;
                }
            }
        }
        #endregion

        #region 初始 / 事件
        /// <summary>
        /// The canvas is hidden from the start, because this controller only produces packets and
        /// shows nothing.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            HideCanvas();
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();

            // Subscribing here and unsubscribing in UnregisterEvent keep the listener paired with
            // the controller's lifetime. Without the unsubscribe, a destroyed controller could
            // still receive events.
            EventMGR.Subscribe<TutorialSimulationEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();

            EventMGR.UnSubscribe<TutorialSimulationEvent>(this);
        }
        #endregion

        #region 封包事件
        /// <summary>
        /// Takes the event's TargetMethod and calls the matching packet builder, sending each
        /// result under a "group|action" route string. The IsTutorial check is repeated, so direct
        /// calls are guarded too.
        /// </summary>
        private void SimulationPacket(TargetMethod tm, TutorialSimulationEvent events)
        {
            if (Singleton<TutorialData>.Inst.IsTutorial)
            {
                switch (tm)
                {
                    case TargetMethod.TutorialStart:
                        TutorialStart();
                        break;
                    case TargetMethod.TableInit:
                        // IsGameStart is raised before the init packet is sent, which opens every
                        // IsGameStart-gated case below for the rest of the match.
                        Singleton<TutorialData>.Inst.IsGameStart = true;
                        TutorialSimulationTableInit tsti = new TutorialSimulationTableInit();
                        SendPacket("table|init", tsti.Simulation(events.UserSkillList, events.EnemySkillList, events.UserHP, events.UserCharacterID, events.UserCharacterSkinID, events.EnemyHP, events.EnemyCharacterID, events.EnemyCharacterSkinID));
                        break;
                    case TargetMethod.TableFight:
                        TutorialSimulationTableFight tstf = new TutorialSimulationTableFight();
                        SendPacket("table|fight", tstf.Simulation());
                        break;
                    case TargetMethod.TableCardInfo:
                        // In auto mode each side's cards come from the builder's own per-side
                        // logic. Otherwise the event's explicit position and card lists for both
                        // sides are used in one packet.
                        if (Singleton<TutorialData>.Inst.IsGameStart)
                        {
                            if (Singleton<TutorialData>.Inst.IsAuto)
                            {
                                if (events.Self)
                                {
                                    TutorialSimulationTableCardInfoAdd tami = new TutorialSimulationTableCardInfoAdd();
                                    SendPacket("table|cardInfo", tami.SimulationUser());
                                }
                                else
                                {
                                    TutorialSimulationTableCardInfoAdd tami = new TutorialSimulationTableCardInfoAdd();
                                    SendPacket("table|cardInfo", tami.SimulationEnemy());
                                }
                            }
                            else
                            {
                                TutorialSimulationTableCardInfoAdd tami = new TutorialSimulationTableCardInfoAdd();
                                SendPacket("table|cardInfo", tami.Simulation(events.UserPosList, events.UserCardList, events.EnemyPosList, events.EnemyCardList));
                            }
                        }
                        break;
                    case TargetMethod.TableCardInfoPause:
                        if (Singleton<TutorialData>.Inst.IsGameStart)
                        {
                            var tsttcip = new TutorialSimulationTableCardInfoPause();
                            if (events.Self)
                                SendPacket("table|cardInfoPause", tsttcip.SimulationUser());
                            else
                                SendPacket("table|cardInfoPause", tsttcip.SimulationEnemy());
                        }
                        break;
                    case TargetMethod.ResetTableCardInfo:
                        // The card-info reset is not gated by IsGameStart, so it also works before
                        // or after a match.
                        Singleton<TutorialData>.Inst.ResetCardInfo();
                        break;
                    case TargetMethod.UserSelectCard:
                        if (Singleton<TutorialData>.Inst.IsGameStart)
                        {
                            var tsusc = new TutorialSimulationUserSelectCard();
                            SendPacket("user|selectCard", tsusc.Simulation(events.Data));
                            // After the user's select packet, TableSelect waits 50 ms and then
                            // raises the table-side selection packet.
                            TableSelect(events.Data);
                        }
                        break;
                    // Sends four things in a fixed order: the user's release request, the user's
                    // waiting-release packet with ID 0, and a card-info deletion. The TutorialData
                    // waiting-release update comes last, after the packets are built.
                    case TargetMethod.UserReleaseSkill:
                        if (Singleton<TutorialData>.Inst.IsGameStart)
                        {
                            var tsurs = new TutorialSimulationUserReleaseSkill();
                            SendPacket("user|releaseSkill", tsurs.Simulation());
                            var tstswr = new TutorialSimulationTableSkillWaittingRelease();
                            SendPacket("table|skillWaittingRelease", tstswr.SimulationUser(0));
                            var tstcid = new TutorialSimulationTableCardInfoDelete();
                            SendPacket("table|cardInfo", tstcid.Simulation(true));
                            Singleton<TutorialData>.Inst.UpdateSkillWattingRelese();
                        }
                        break;
                    case TargetMethod.TableSkillWaittingRelease:
                        if (Singleton<TutorialData>.Inst.IsGameStart)
                        {
                            var tstswr = new TutorialSimulationTableSkillWaittingRelease();
                            if (events.Self)
                                SendPacket("table|skillWaittingRelease", tstswr.SimulationUser(events.ReleaseID));
                            else
                                SendPacket("table|skillWaittingRelease", tstswr.SimulationEnemy(events.ReleaseID));
                        }
                        break;
                    case TargetMethod.TableSkillProgres:
                        if (Singleton<TutorialData>.Inst.IsGameStart)
                        {
                            var tstsp = new TutorialSimulationTableSkillProgres();
                            if (events.Self)
                                SendPacket("table|skillProgres", tstsp.SimulationUser());
                            else
                                SendPacket("table|skillProgres", tstsp.SimulationEnemy());
                        }
                        break;
                    case TargetMethod.TableSkillRelease:
                        if (Singleton<TutorialData>.Inst.IsGameStart)
                        {
                            var tstsr = new TutorialSimulationTableSkillRelease();
                            if (events.Self)
                                SendPacket("table|skillRelease", tstsr.SimulationUser());
                            else
                                SendPacket("table|skillRelease", tstsr.SimulationEnemy());
                        }
                        break;
                    case TargetMethod.TableHit:
                        if (Singleton<TutorialData>.Inst.IsGameStart)
                        {
                            var tsth = new TutorialSimulationTableHit();
                            if (events.Self)
                                SendPacket("table|hit", tsth.SimulationUser());
                            else
                                SendPacket("table|hit", tsth.SimulationEnemy());
                        }
                        break;
                    case TargetMethod.TableResult:
                        // The match flags are cleared before anything else. Any later card or
                        // skill event in this class then fails its IsGameStart guard, and IsAuto
                        // and IsSide start false for the next match.
                        Singleton<TutorialData>.Inst.IsGameStart = false;
                        Singleton<TutorialData>.Inst.IsAuto = false;
                        Singleton<TutorialData>.Inst.IsSide = false;
                        // StopTutorial is raised before the result packet is built and sent.
                        TutorialSimulationEvent.Trigger(
                            TutorialSimulationEventType.StopTutorial,
                            null,
                            TargetMethod.TutorialStart,
                            false,
                            null, null, null, null, null,
                            0,
                            null,
                            0,
                            null, null,
                            0, 0, 0, 0, 0, 0, 0,
                            true
                        );
                        var tstr = new TutorialSimulationTableResult();
                        SendPacket("table|result", tstr.Simulation());
                        break;
                    case TargetMethod.TableSelectCard:
                        if (Singleton<TutorialData>.Inst.IsGameStart)
                        {
                            var tsttsc = new TutorialSimulationTableSelectCard();
                            if (events.Self)
                                SendPacket("table|selectCard", tsttsc.SimulationUser(events.Data));
                            else
                                SendPacket("table|selectCard", tsttsc.SimulationEnemy(events.Data));
                        }
                        break;
                    case TargetMethod.UserUnselectCard:
                        if (Singleton<TutorialData>.Inst.IsGameStart)
                        {
                            var tsuuc = new TutorialSimulationUserUnselectCard();
                            SendPacket("user|unselectCard", tsuuc.Simulation(events.Data));
                            // The unselect is mirrored at once as a TableUnselectCard simulation
                            // event carrying the same JSON. It has no delay, unlike selection.
                            TutorialSimulationEvent.Trigger(
                                TutorialSimulationEventType.SendPacket,
                                events.Data,
                                TargetMethod.TableUnselectCard,
                                true,
                                null, null, null, null, null,
                                0,
                                null,
                                0,
                                null, null,
                                0, 0, 0, 0, 0, 0, 0,
                                true
                            );
                        }
                        break;
                    case TargetMethod.TableUnselectCard:
                        if (Singleton<TutorialData>.Inst.IsGameStart)
                        {
                            var tstuc = new TutorialSimulationTableUnselectCard();
                            if (events.Self)
                                SendPacket("table|unselectCard", tstuc.SimulationUser(events.Data));
                            else
                                SendPacket("table|unselectCard", tstuc.SimulationEnemy(events.Data));
                        }
                        break;
                    case TargetMethod.UserCancelSkill:
                        if (Singleton<TutorialData>.Inst.IsGameStart)
                        {
                            // A user cancel is answered with two packets: the cancel itself, then
                            // a user skill break tagged "UserCancel".
                            var tsuuc = new TutorialSimulationUserCancelSkill();
                            SendPacket("user|cancelSkill", tsuuc.Simulation());
                            var tstsb = new TutorialSimulationTableSkillBreak();
                            SendPacket("table|skillBreak", tstsb.SimulationUser("UserCancel"));
                        }
                        break;
                    case TargetMethod.TableSkillBreak:
                        if (Singleton<TutorialData>.Inst.IsGameStart)
                        {
                            var tstsb = new TutorialSimulationTableSkillBreak();
                            // A user break raised through this case is tagged "HitBreak", which
                            // separates it from a cancel. The enemy break builder takes no reason.
                            if (events.Self)
                                SendPacket("table|skillBreak", tstsb.SimulationUser("HitBreak"));
                            else
                                SendPacket("table|skillBreak", tstsb.SimulationEnemy());
                        }
                        break;
                }
            }
        }
        #endregion

        #region 封包
        /// <summary>
        /// Packs the route string and JSON into a PacketHandlerEvent of type Simulation. Every
        /// packet this class produces goes through here.
        /// </summary>
        private void SendPacket(string tm, JObject data)
        {
            PacketHandlerEvent.Trigger(PacketHandlerType.Simulation, data , tm);
        }
        #endregion

        #region 開始遊戲
        /// <summary>
        /// Simulates a normal room match with fixed numeric IDs, opens the fight loading screen,
        /// and marks the tutorial as running.
        /// </summary>
        private void TutorialStart()
        {
            TutorialSimulationRoomNormalMatch tsrn = new TutorialSimulationRoomNormalMatch();
            // The same four leading IDs (100901, 100101, 100902, 190201) appear again in
            // TableInit's TableInit event, so the match and the table agree.
            tsrn.Simulation(100901,
                         100101,
                         100902,
                         190201,
                            1);

            // The transition event is raised inside the loading callback, so it plays only once
            // CloneFightLoading invokes the callback.
            Singleton<BaseCreate>.Inst.CloneFightLoading(() =>
            {
                FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.PlayTransition,
                    0,
                    false,
                    false,
                    false,
                    0,
                    false,
                    0f,
                    null);
            });

            Singleton<TutorialData>.Inst.IsTutorial = true;
        }
        #endregion

        #region 封包操作
        /// <summary>
        /// Builds the opening table once the scene has loaded. Players come from the cached room
        /// match, then the init packet follows with fixed skill lists and numbers. Outside auto
        /// mode, the fight packet comes 300 ms later. Because it is async void, callers never wait
        /// for the delayed fight packet.
        /// </summary>
        private async void TableInit()
        {
            // The cached player whose Account equals the local account fills UserPlayerData, and
            // every other player fills EnemyPlayerData. With more than one other player, the last
            // one wins.
            foreach (var value in Singleton<CacheData>.Inst.RoomNormalMatch.Players)
            {
                if (value.Account == Singleton<CacheData>.Inst.SelfInfo.Account)
                {
                    Singleton<GameData>.Inst.UserPlayerData.Account = value.Account;
                    Singleton<GameData>.Inst.UserPlayerData.CharacterID = value.CharacterID;
                    Singleton<GameData>.Inst.UserPlayerData.CharacterSkinID = value.SkinID;
                }
                else
                {
                    Singleton<GameData>.Inst.EnemyPlayerData.Account = value.Account;
                    Singleton<GameData>.Inst.EnemyPlayerData.CharacterID = value.CharacterID;
                    Singleton<GameData>.Inst.EnemyPlayerData.CharacterSkinID = value.SkinID;
                }
            }

            // Both sides get identical skill ID lists. CardInfoMethod groups these by rank, using
            // the ID divided by 100000.
            List<int> userSkillList = new List<int>() { 190101 , 190102 , 190103 , 290101 , 290102 , 390101, 390102, 490101 };
            List<int> enemySkillList = new List<int>() { 190101, 190102, 190103, 290101, 290102, 390101, 390102, 490101 };

            // Raised as a SendPacket event rather than a direct call, so the init goes through the
            // same OnEventTrigger and IsTutorial check as every other packet.
            TutorialSimulationEvent.Trigger(
                TutorialSimulationEventType.SendPacket,
                null,
                TargetMethod.TableInit,
                false,
                null, null, null, null, null,
                0,
                null,
                0,
                userSkillList,
                enemySkillList,
                1780,
                100901,
                100101,
                1000,
                100902,
                190201,
                0,
                true
            );

            // In auto mode no TableFight packet is sent from here.
            if(!Singleton<TutorialData>.Inst.IsAuto)
            {
                // The 300 ms delay puts the fight packet after the init packet has been handled.
                await UniTask.Delay(300);
                TutorialSimulationEvent.Trigger(
                    TutorialSimulationEventType.SendPacket,
                    null,
                    TargetMethod.TableFight,
                    false,
                    null, null, null, null, null,
                    0,
                    null,
                    0,
                    null, null,
                    0, 0, 0, 0, 0, 0, 0,
                    true
                );
            }
        }

        /// <summary>
        /// Echoes a user selection as a TableSelectCard simulation event after a 50 ms delay.
        /// </summary>
        private async void TableSelect(JObject json)
        {
            // The pause lets the user|selectCard packet be handled before the table-side select
            // arrives.
            await UniTask.Delay(50);
            TutorialSimulationEvent.Trigger(
                TutorialSimulationEventType.SendPacket,
                json,
                TargetMethod.TableSelectCard,
                true,
                null, null, null, null, null,
                0,
                null,
                0,
                null, null,
                0, 0, 0, 0, 0, 0, 0,
                true
            );
        }
        #endregion
    }
}
