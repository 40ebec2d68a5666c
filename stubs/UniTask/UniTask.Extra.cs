// Stand-in of the UniTask members newer than 2.2.5 that the code calls (WaitForSeconds, WaitForEndOfFrame(MonoBehaviour), Yield/Delay with cancelImmediately), written from their callers.
using System;
using System.Threading;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    public partial struct UniTask
    {
        public static UniTask WaitForSeconds(float duration, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Delay(TimeSpan.FromSeconds(duration), ignoreTimeScale, delayTiming, cancellationToken);
        }

        // The end of the frame is the player loop's last step; the runner only names who waits.
        public static UniTask WaitForEndOfFrame(MonoBehaviour coroutineRunner, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Yield(PlayerLoopTiming.LastPostLateUpdate, cancellationToken);
        }

        // cancelImmediately ends the wait as soon as the token is cancelled, not at the next step of the loop.
        public static UniTask Yield(PlayerLoopTiming timing, CancellationToken cancellationToken, bool cancelImmediately)
        {
            return CancelNow(Yield(timing, cancellationToken), cancellationToken, cancelImmediately);
        }

        public static UniTask Delay(int millisecondsDelay, bool ignoreTimeScale, PlayerLoopTiming delayTiming, CancellationToken cancellationToken, bool cancelImmediately)
        {
            return CancelNow(Delay(millisecondsDelay, ignoreTimeScale, delayTiming, cancellationToken), cancellationToken, cancelImmediately);
        }

        static UniTask CancelNow(UniTask task, CancellationToken cancellationToken, bool cancelImmediately)
        {
            return cancelImmediately && cancellationToken.CanBeCanceled ? task.AttachExternalCancellation(cancellationToken) : task;
        }
    }
}
