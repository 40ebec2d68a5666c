using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Utility.Event;

namespace Utility
{
    /// <summary>
    /// Waits measured in battle playback time: real time multiplied by the playback speed the
    /// replay controls send (UpdateTimeScale sets the speed; StopTimeScale 0 pauses, above 0
    /// resumes at that speed). Time.timeScale has no part in it.
    /// </summary>
    public class PlaybackTimer
    {
        /// <summary>Current playback speed; 0 while paused.</summary>
        public static float Scale { get; private set; } = 1f;

        private static readonly ScaleListener s_listener = new ScaleListener();

        private CancellationTokenSource _cts;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            EventMGR.Subscribe<TimeScaleEvent>(s_listener);
        }

        /// <summary>Waits until ms of playback time have passed; throws on cancel.</summary>
        public static async UniTask Delay(int ms, CancellationToken token)
        {
            float elapsedMs = 0f;
            while (elapsedMs < ms)
            {
                await UniTask.Yield(PlayerLoopTiming.Update, token);
                elapsedMs += Time.unscaledDeltaTime * 1000f * Scale;
            }
            token.ThrowIfCancellationRequested();
        }

        /// <summary>Calls onEnd after durationMs of playback time, replacing any run not yet ended.</summary>
        public void Start(int durationMs, Action onEnd, CancellationToken token)
        {
            Stop();
            _cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            Run(durationMs, onEnd, _cts).Forget();
        }

        /// <summary>Drops the running wait, so its onEnd is not called.</summary>
        public void Stop()
        {
            if (_cts == null)
                return;
            _cts.Cancel();
            _cts.Dispose();
            _cts = null;
        }

        private async UniTaskVoid Run(int durationMs, Action onEnd, CancellationTokenSource cts)
        {
            bool cancelled = await Delay(durationMs, cts.Token).SuppressCancellationThrow();
            if (cancelled || cts != _cts)
                return;
            _cts = null;
            cts.Dispose();
            onEnd?.Invoke();
        }

        private sealed class ScaleListener : IEventListener<TimeScaleEvent>
        {
            public void OnEventTrigger(TimeScaleEvent events)
            {
                if (events.Type == TimeScaleEventType.UpdateTimeScale || events.Type == TimeScaleEventType.StopTimeScale)
                    Scale = Math.Max(0f, events.TimeScale);
            }
        }
    }
}
