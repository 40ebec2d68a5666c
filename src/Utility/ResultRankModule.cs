/*
 * Handles a ranked result. Once the local player's entry is found, it raises the TableResult game
 * event, vibrates on an HP-zero end, waits 1 s and then raises the TableResult table event.
 */
using Cysharp.Threading.Tasks;
using QUAMEDOR;
using UnityEngine;

namespace Utility
{
    public class ResultRankModule
    {
        private const int TableResultDelayMs = 1000;

        private const float VibrationDuration = 0.5f;
        private const int VibrationSize = 20;

        public void Module(TableResult info)
        {
            // If no entry matches the user, nothing is triggered.
            foreach (var player in info.Players)
            {
                if (player.Account == GameData.Inst.UserPlayerData.Account)
                {
                    GameEvent.Trigger(GameEventType.TableResult, QuitRoomType.Null, tableResult: info);
                    WaitQualifyAsync(info, RecordEvent.ResetVersion).Forget();
                    return;
                }
            }
        }

        private async UniTask WaitQualifyAsync(TableResult info, int resetVersion)
        {
            if (TableResultComment.IsHpZeroEnd(info))
            {
                VibrationEvent.Trigger(VibrationEventType.Phone, VibrationDuration, VibrationSize);
            }

            // SuppressCancellationThrow turns cancellation of BattleScope.Token into a true result
            // instead of an exception, so a cancelled battle or a changed ResetVersion ends the
            // method without the table event.
            var cancelled = await UniTask.Delay(TableResultDelayMs, cancellationToken: BattleScope.Token)
                .SuppressCancellationThrow();

            if (cancelled || resetVersion != RecordEvent.ResetVersion)
            {
                return;
            }

            TableEvent.Trigger(TableEventType.TableResult, 0, info.Players);
        }
    }
}
