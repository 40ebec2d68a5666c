using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Utility
{
    /// <summary>
    /// Level-up animation of the skill info popup: the experience bar fills from its start to full,
    /// the level text moves to the new level, then the completion callback runs. Cancel stops it
    /// without the callback.
    /// </summary>
    internal sealed class SkillInfoLevelUpAnimator
    {
        private const float FillSeconds = 0.4f;

        private readonly SkillInfoView _view;
        private CancellationTokenSource _cts;

        internal SkillInfoLevelUpAnimator(SkillInfoView view)
        {
            _view = view;
        }

        internal void PlayLevelUp(int level, SkillClass now, SkillClass next, SkillClass max, int characterID,
            bool isAtkUp, bool isLevel, float startT, Action onComplete)
        {
            Cancel();
            _cts = new CancellationTokenSource();
            PlayAsync(level, startT, onComplete, _cts.Token).Forget();
        }

        internal void Cancel()
        {
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
        }

        private async UniTaskVoid PlayAsync(int level, float startT, Action onComplete, CancellationToken ct)
        {
            float elapsed = 0f;
            while (elapsed < FillSeconds)
            {
                _view.SetExpFillImmediate(Mathf.Lerp(startT, 1f, elapsed / FillSeconds));
                if (await UniTask.Yield(PlayerLoopTiming.Update, ct).SuppressCancellationThrow()) return;
                elapsed += Time.unscaledDeltaTime;
            }
            _view.SetExpFillImmediate(1f);
            if (_view.TxtLevel != null) _view.TxtLevel.text = level.ToString();
            onComplete?.Invoke();
        }
    }
}
