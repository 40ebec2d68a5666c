using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;
namespace QUAMEDOR
{
    public class TableInitComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            TableInit info = data.ToObject<TableInit>();
            if (info.e == 0 && info.ErrString == "")
            {
                GameData.Inst.TableFinishInfo = null;
                BotNickNameTool.ApplyTableInit(info.RoundID, info.Players, CacheData.Inst.GetCardGameType());
                GameData.Inst.TableInitInfo = info;
                SeasonSettlementBuffer.OnBattleStart();
                AnalyticsBattleTracker.OnTableInit(info);
                if (CacheData.Inst.GetCardGameType() == CardGameType.CRG)
                {
                    CacheData.Inst.ClubRaceGroupBattleStarted = true;
                }

                //下一局開始前恢復遊戲中位置
                RestoreGamePositionForNextRound();
                GameData.Inst.UserKeepBuffReleaseID = new Dictionary<int, BuffClass>();
                GameData.Inst.PlayerKeepBuffReleaseID = new Dictionary<int, BuffClass>();
                GameData.Inst.CounterAttack.Clear();
                GameData.Inst.BuffSoundPlayedReleaseIDs.Clear();
                GameData.Inst.DicEffectLayerData.Clear();
                GameData.Inst.AnomalyTimer.Clear();
                CharacterUserStatus.Inst.Initialize();
                CharacterEnemyStatus.Inst.Initialize();

                TableEvent.Trigger(TableEventType.TableInit);
                if (info.FriendInviterAccount != "")
                {
                    GameData.Inst.IsFriendPK = true;
                }
                else
                {
                    GameData.Inst.IsFriendPK = false;
                }

                //教學中依步驟隱藏或顯示 UI
                if (TutorialData.Inst.IsTutorial)
                {
                    if (TutorialData.Inst.TutorialStep != (int)TutorialStep.MainUiIntroduction)
                    {
                        TutorialSimulationEvent.Trigger(TutorialSimulationEventType.HideUI, null, TargetMethod.TutorialStart, default, null, null, null, null, default, 0, default, 0, default, default, 0, 0, 0, 0, 0, 0, 0, true);
                    }
                    else
                    {
                        TutorialSimulationEvent.Trigger(TutorialSimulationEventType.ShowUI, null, TargetMethod.TutorialStart, default, null, null, null, null, default, 0, default, 0, default, default, 0, 0, 0, 0, 0, 0, 0, true);
                    }
                    GameBackgroundEvent.Trigger(GameBackgroundEventType.StopBackground, CacheData.Inst.RoomNormalMatch.SceneID);
                }
                else
                {
                    TutorialSimulationEvent.Trigger(TutorialSimulationEventType.ShowUI, null, TargetMethod.TutorialStart, default, null, null, null, null, default, 0, default, 0, default, default, 0, 0, 0, 0, 0, 0, 0, true);
                }

                //主線戰鬥設定章節劇情
                int gameType = CacheData.Inst.GetCardGameType();
                if (gameType == CardGameType.KillBoss || gameType == CardGameType.NeverForget)
                {
                    BattlePlotEvent.Trigger(BattlePlotEventType.SetPlot, null, 0, 0, null, null, null, info.ChapterMainKey, info.ChapterCharacterKey, info.GetChapterSceneIndex(), false);
                }

                if (GameCreate.Inst.IsCreateFinish)
                {
                    GameData.Inst.SetTableInfo(info);
                }
            }
            else
            {
                GameEvent.Trigger(GameEventType.QuitRoom, QuitRoomType.Null);
            }

            BlockEvent.Trigger(BlockEventType.HideBlock);
        }

        private void Log(string msg)
        {
#if UNITY_EDITOR
            Debug.LogError(msg);
#endif
        }

        /// <summary>
        /// 區域賽／社團競賽：仍在一般遊戲狀態且未進入紀錄、未回大廳、未登出時，恢復為遊戲中位置。
        /// </summary>
        private static void RestoreGamePositionForNextRound()
        {
            if (CacheData.Inst.GetCardGameType() == CardGameType.Zone
                || CacheData.Inst.GetCardGameType() == CardGameType.CRG)
            {
                bool restorable = CacheData.Inst.NowState == BaseService.BaseServiceState.GameNormal;
                if (restorable && !CacheData.Inst.EnterRecord && !CacheData.Inst.GoLobby && !CacheData.Inst.IsLogOut)
                {
                    CacheData.Inst.SetNowPosition(NowPosition.Game);
                }
                
            }
        }

    }
}
