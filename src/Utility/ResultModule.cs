/*
 * Drives the normal-mode result flow for the local player. Module picks the defeat, victory or tie
 * canvas for the player entry that matches the user, using the friend-PK variants during a friend
 * PK. Once the canvas is cloned, OnResultCanvasCloned raises the TableResult game event and starts
 * WaitAsync. Unless the match ended at zero HP, WaitAsync first waits for playing skills; it then
 * waits 1 s before raising the table result event, and 3 s more before showing pass-ticket tips
 * and sending the result data to the canvas. Each stage is abandoned if a QuitRoom event arrives
 * or RecordEvent.ResetVersion has changed since Module ran.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using QUAMEDOR;
using Utility.Event;
using Utility.Localization;
using UnityEngine;

namespace Utility
{
    /// <summary>
    /// 一般模式結算模組
    /// </summary>
    public class ResultModule : IEventListener<QUAMEDOR.GameEvent>
    {
        #region 常數定義

        /// <summary>
        /// These values come from Player.ResultType: 0 is defeat, 1 victory and 2 tie. Any other
        /// value clones no result canvas.
        /// </summary>
        private const int ResultTypeDefeat = 0;

        private const int ResultTypeVictory = 1;

        private const int ResultTypeTie = 2;

        private const int TableResultDelayMs = 1000;

        private const int UserQuitDelayMs = 3000;

        private const float VibrationDuration = 0.5f;
        
        private const int VibrationSize = 20;

        private const string LocalizationKeyPassTicketFull = "8370";

        /// <summary>
        /// A bonus at or below 1 is reported as 0 in the pass-ticket tip.
        /// </summary>
        private const float PassTicketBonusThreshold = 1f;

        public const int AgainGameScoreThreshold = 70;

        #endregion

        #region 私有變數

        /// <summary>
        /// Set by OnEventTrigger while subscribed. Nothing in this class sets it back to false, so
        /// once it is set, any later WaitAsync on this instance stops at its first check.
        /// </summary>
        private bool _isQuitRoom;

        #endregion

        #region 公共方法

        /// <summary>
        /// 結算生成
        /// </summary>
        /// <param name="info"></param>
        public void Module(QUAMEDOR.TableResult info)
        {
            var isFriendPk = GameData.Inst.IsFriendPK;
            // Captured now so the clone callback can tell whether records were reset between the
            // clone request and its completion.
            var resetVersion = RecordEvent.ResetVersion;
            foreach (var player in info.Players)
            {
                // Only the local user's entry chooses a canvas; every other player is skipped.
                if (player.Account != GameData.Inst.UserPlayerData.Account)continue;
                switch (player.ResultType)
                {
                    case ResultTypeDefeat:
                        if (isFriendPk)
                        {
                            GameCreate.Inst.CloneFriendPKDefeat(() => OnResultCanvasCloned(info, resetVersion));
                        }
                        else
                        {
                            GameCreate.Inst.CloneDefeat(() => OnResultCanvasCloned(info, resetVersion));
                        }
                        break;
                    
                    case ResultTypeVictory:
                        if (isFriendPk)
                        {
                            GameCreate.Inst.CloneFriendPKVictory(() => OnResultCanvasCloned(info, resetVersion));
                        }
                        else
                        {
                            GameCreate.Inst.CloneVictory(() => OnResultCanvasCloned(info, resetVersion));
                        }
                        break;
                    
                    case ResultTypeTie:
                        if (isFriendPk)
                        {
                            GameCreate.Inst.CloneFriendPKTie(() => OnResultCanvasCloned(info, resetVersion));
                        }
                        else
                        {
                            GameCreate.Inst.CloneTie(() => OnResultCanvasCloned(info, resetVersion));
                        }
                        break;
                }
            }
        }

        public void OnEventTrigger(QUAMEDOR.GameEvent events)
        {
            if (events.Type == GameEventType.QuitRoom)
            {
                _isQuitRoom = true;
            }
        }

        #endregion

        #region 私有方法

        /// <summary>
        /// 結算 CanvasCloned 後的流程，紀錄已重置時不再繼續
        /// </summary>
        private void OnResultCanvasCloned(QUAMEDOR.TableResult info, int resetVersion)
        {
            if (IsRecordReset(resetVersion))
            {
                return;
            }

            GameEvent.Trigger(QUAMEDOR.GameEventType.TableResult, QuitRoomType.Null, tableResult: info);
            WaitAsync(info, resetVersion).Forget();
        }

        private static bool IsRecordReset(int resetVersion)
        {
            return resetVersion != RecordEvent.ResetVersion;
        }
        private async UniTask WaitAsync(QUAMEDOR.TableResult info, int resetVersion)
        {
            var players = info.Players;
            
            CheckAndVibrate(info);
            
            // Subscribed only for the duration of the waits, so QuitRoom events can set
            // _isQuitRoom; the finally block unsubscribes on every exit, including the early
            // returns.
            EventMGR.Subscribe(this);
            
            try
            {
                // When the match ended with HP at zero, the skill wait is skipped; otherwise it
                // waits on playing skills with 2000 and no cancellation token.
                if (!QUAMEDOR.TableResultComment.IsHpZeroEnd(info))
                {
                    await CustomizationSkillBase.WaitPlayingSkillsAsync(2000, CancellationToken.None);

                    if (_isQuitRoom || IsRecordReset(resetVersion))
                    {
                        return;
                    }
                }
                
                await UniTask.Delay(TableResultDelayMs);

                if (_isQuitRoom || IsRecordReset(resetVersion))
                {
                    return;
                }

                TableEvent.Trigger(TableEventType.TableResult, 0, players);
                
                await UniTask.Delay(UserQuitDelayMs);
                
                if (_isQuitRoom || IsRecordReset(resetVersion))
                {
                    return;
                }
            }
            finally
            {
                EventMGR.UnSubscribe(this);
            }
            
            // Reached only when no stage was abandoned. The tip is shown only when
            // CacheData.Inst.EnterRecord is false, but the season settlement buffer is notified
            // either way.
            foreach (var player in players)
            {
                if (player.Account != GameData.Inst.UserPlayerData.Account)continue;
                if (!CacheData.Inst.EnterRecord)
                {
                    TriggerPassTicketTip(player);
                }

                SeasonSettlementBuffer.OnResultShown();
            }
            
            // Result data goes out for all players; Archery and BaseballComic then also get
            // ShowCanvasTest.
            CanvasResultDataEvent.Trigger(CanvasResultDataEventType.TableResultSetData, players);
            
            if(CacheData.Inst.GetCardGameType() == CardGameType.Archery || CacheData.Inst.GetCardGameType() == CardGameType.BaseballComic)
            {
                CanvasResultDataEvent.Trigger(CanvasResultDataEventType.ShowCanvasTest);
            }
        }
        
        private void CheckAndVibrate(QUAMEDOR.TableResult info)
        {
            if (QUAMEDOR.TableResultComment.IsHpZeroEnd(info))
            {
                VibrationEvent.Trigger(VibrationEventType.Phone, VibrationDuration, VibrationSize);
            }
        }
        
        private void TriggerPassTicketTip(Player player)
        {
            var ticket = player.FindNormalPassTicket();
            if (ticket == null)
            {
                return;
            }

            // For example, an ExpUpStateValue of 1.5 gives a bonus of 1.5, while 1.0 gives 0.
            var bonus = ticket.ExpUpStateValue > PassTicketBonusThreshold ? ticket.ExpUpStateValue : 0f;

            // Once the daily cap is reached, the tip shows localized text instead of progress, and
            // a null lookup becomes an empty string.
            if (ticket.ExpGained >= ticket.ExpDailyMax)
            {
                BaseCreate.Inst.CloneFastTip(() =>
                {
                    var type = FastTipEventType.PassEXP;
                    var level = ticket.ExpLv;
                    FastTipEvent.Trigger(type,
                        LocalizationMGR.Inst.GetLocalizedString(LocalizationKeyPassTicketFull) ?? "", level, bonus);
                });
                return;
            }

            BaseCreate.Inst.CloneFastTip(() =>
            {
                var type = FastTipEventType.PassEXP;
                var level = ticket.ExpLv;
                // Shows progress as gained/max, e.g. "120/300".
                FastTipEvent.Trigger(type, $"{ticket.ExpGained}/{ticket.ExpDailyMax}", level, bonus);
            });
        }
        
        #endregion
    }
}
