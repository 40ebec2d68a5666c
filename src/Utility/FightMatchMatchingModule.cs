/*
 * Drives the waiting UI while a match is searched. ShowMatchingMessageBox opens a message box with
 * only a cancel button, starts a looping up-and-down tween on its body text and awaits the reply
 * in the background. StartCountdown runs a loop that writes the seconds left until a server-time
 * deadline into a text element. State shared between calls is the open box, the tweened rect with
 * its resting Y, and the countdown deadline with its token source. Each start method stops the
 * previous instance first, so at most one box, tween and countdown run at once, and Cleanup ends
 * both.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Utility.Localization;
using Utility.Singleton;
using Utility.ServiceLocator;
using Utility.Other;

namespace Utility
{
    // Handles the matching wait UI: the "matching" message box with its
    // bobbing body text, the cancel button and the server-time countdown text.
    public class FightMatchMatchingModule
    {
        /// <summary>
        /// The text rises 10 units over 0.5 seconds and then returns, so one full bob takes one
        /// second.
        /// </summary>
        private const float MatchingTextAmplitude = 10f;
        private const float MatchingTextDuration = 0.5f;

        private Text _txtTime;

        private MessageBox _matchingMessageBox;
        private RectTransform _matchingBodyRect;
        private float _matchingBodyBaseY;
        private Tween _matchingTextTween;

        private long _countdownEndTime;
        private CancellationTokenSource _countdownCts;

        public void InitializeUI(System.Collections.Generic.Dictionary<string, GameObject> cache, Transform root)
        {
            _txtTime = Utilities.Select(cache, root, "txt_time")?.GetComponent<Text>();
        }

        public void ShowMatchingMessageBox(Action onCancelCallback)
        {
            // Closing first keeps a previous box and its tween from staying open under the new
            // one.
            CloseMatchingMessageBox();

            string matchingMessage = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("442");
            string cancelMessage = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("14");

            _matchingMessageBox = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>()
                .BuildMessageBox(
                    title: "",
                    body: matchingMessage,
                    cancel: cancelMessage,
                    confirm: "",
                    showBtnClose: false,
                    showBtnConfirm: false,
                    showBtnCancel: true);

            // The tween needs the box to exist, so it starts after the build. The monitor runs
            // fire-and-forget and acts only on a cancel reply.
            StartMatchingTextAnimation();
            MonitorMatchingCancelButton(onCancelCallback).Forget();
        }

        public void CloseMatchingMessageBox()
        {
            StopMatchingTextAnimation();
            if (_matchingMessageBox != null)
            {
                MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().Close(_matchingMessageBox);
                _matchingMessageBox = null;
            }
        }

        /// <summary>
        /// timeupMillis is an absolute deadline in milliseconds, compared against ServerTimeStamp.
        /// Any earlier countdown is cancelled before the new loop starts.
        /// </summary>
        public void StartCountdown(long timeupMillis, long durationMillis)
        {
            if (_txtTime == null)
            {
                return;
            }

            StopCountdown();

            _countdownEndTime = timeupMillis;
            _countdownCts = new CancellationTokenSource();
            RunCountdownAsync(_countdownCts.Token).Forget();
        }

        /// <summary>
        /// Cancel ends the pending delay so the loop exits before the source is disposed. Calling
        /// this with no countdown running only resets the deadline.
        /// </summary>
        public void StopCountdown()
        {
            _countdownCts?.Cancel();
            _countdownCts?.Dispose();
            _countdownCts = null;
            _countdownEndTime = 0;
        }

        public void ClearTimeText()
        {
            if (_txtTime != null)
            {
                _txtTime.text = "";
            }
        }

        public void Cleanup()
        {
            CloseMatchingMessageBox();
            StopCountdown();
        }

        private void StartMatchingTextAnimation()
        {
            if (_matchingMessageBox == null)
            {
                return;
            }

            Text bodyText = _matchingMessageBox.GetComponentInChildren<Text>();
            if (bodyText == null)
            {
                return;
            }

            // Stopping first puts any earlier rect back at its rest Y, so the new base is not read
            // mid-bounce.
            StopMatchingTextAnimation();

            _matchingBodyRect = bodyText.rectTransform;
            // The rest Y is saved so StopMatchingTextAnimation can put the text back exactly where
            // it was.
            _matchingBodyBaseY = _matchingBodyRect.anchoredPosition.y;

            _matchingTextTween = _matchingBodyRect
                .DOAnchorPosY(_matchingBodyBaseY + MatchingTextAmplitude, MatchingTextDuration)
                .SetEase(Ease.InOutSine)
                .SetLoops(-1, LoopType.Yoyo);
        }

        private void StopMatchingTextAnimation()
        {
            _matchingTextTween?.Kill();
            _matchingTextTween = null;

            if (_matchingBodyRect != null)
            {
                _matchingBodyRect.anchoredPosition = new Vector2(
                    _matchingBodyRect.anchoredPosition.x,
                    _matchingBodyBaseY);
                _matchingBodyRect = null;
            }
        }

        /// <summary>
        /// A Cancel reply closes the box, which also stops the tween, and then runs the callback.
        /// Other replies are ignored.
        /// </summary>
        private async UniTaskVoid MonitorMatchingCancelButton(Action onCancelCallback)
        {
            if (_matchingMessageBox == null)
            {
                return;
            }

            try
            {
                var result = await _matchingMessageBox.GetReplyAsync();
                if (result == MessageBox.BoxResult.Cancel)
                {
                    CloseMatchingMessageBox();
                    onCancelCallback?.Invoke();
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Every 100 ms it works out the time left and shows whole seconds rounded up. For example,
        /// 1500 ms shows 2 and 1 ms shows 1. At or past the deadline it shows 0 and stops.
        /// </summary>
        private async UniTaskVoid RunCountdownAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    long now = MonoSingleton<global::GeneralServiceLocator>.Inst.GetService<Public.Tools.ServerTimeStamp>().GetTimeStamp();
                    long remaining = _countdownEndTime - now;

                    if (remaining <= 0)
                    {
                        _txtTime.text = "0";
                        break;
                    }

                    int seconds = Mathf.CeilToInt(remaining / 1000f);
                    _txtTime.text = seconds.ToString();
                    await UniTask.Delay(100, cancellationToken: ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }
}
