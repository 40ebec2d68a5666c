/*
 * Fades the colour or alpha of an Image, Text, SpriteRenderer material or CanvasGroup toward a
 * target over a given duration, one step per frame, as fire-and-forget async methods. Each method
 * waits one frame, reads the starting alpha, then advances a 0–1 progress by frame time divided by
 * duration. It eases alpha with Mathf.SmoothStep and finally snaps to the end value. Only alpha is
 * interpolated; the RGB of the target colour applies from the first step. A target that becomes
 * null cancels the token, so the next yield ends by cancellation.
 */
using Cysharp.Threading.Tasks;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

namespace Utility.UI
{
    /// <summary>
    /// 給底圖用的(優:改UI透明度,不如讓底圖拿來遮畫面並讓畫面變色)
    /// 能跨場景FindObject就用Controller控制Instance拿FadeImage
    /// </summary>
    public class FadeHelper
    {
        public static async void FadeImage(Image target, float duration, Color color)
        {
            CancellationTokenSource cts = new CancellationTokenSource();

            // A null target cancels the token before the first yield, so the method stops there
            // instead of reading target.color.
            if (target == null)
                cts.Cancel();
            await UniTask.Yield(cts.Token);

            //異步運作等基本件都初始化完成

            Color oldColor = target.color;
            float oldA = oldColor.a; //變化前顏色A
            float time = 0;

            // Example: a duration of 0.5 at 60 frames per second adds about 0.033 per frame, so
            // the loop runs about 30 frames. A duration of 0 makes the step infinite, and the loop
            // ends after one pass.
            while (time < 1)
            {
                if (target == null)
                    cts.Cancel();

                Color newColor = new Color(color.r, color.g, color.b, Mathf.SmoothStep(oldA, color.a, time));

                target.color = newColor;

                await UniTask.Yield(cts.Token);
                // Uses scaled Time.deltaTime, so this fade stalls while Time.timeScale is 0.
                time += Time.deltaTime / duration;
            }

            target.color = color;
        }

        public static async void FadeText(Text target, float duration, Color color)
        {
            CancellationTokenSource cts = new CancellationTokenSource();

            if (target == null)
                cts.Cancel();
            await UniTask.Yield(cts.Token);

            //異步運作等基本件都初始化完成

            Color oldColor = target.color;
            float oldA = oldColor.a; //變化前顏色A
            float time = 0;

            while (time < 1)
            {
                if (target == null)
                    cts.Cancel();

                Color newColor = new Color(color.r, color.g, color.b, Mathf.SmoothStep(oldA, color.a, time));

                target.color = newColor;

                await UniTask.Yield(cts.Token);
                time += Time.deltaTime / duration;
            }

            target.color = color;
        }

        public static async void FadeSprite(SpriteRenderer target, float duration, Color color)
        {
            CancellationTokenSource cts = new CancellationTokenSource();

            if (target == null)
                cts.Cancel();
            await UniTask.Yield(cts.Token);

            //異步運作等基本件都初始化完成

            Color oldColor = target.material.color;
            float oldA = oldColor.a; //變化前顏色A
            float time = 0;
            Color newColor;

            while (time < 1)
            {
                if (target == null)
                    cts.Cancel();

                newColor = new Color(color.r, color.g, color.b, Mathf.SmoothStep(oldA, color.a, time));

                target.material.color = newColor;
                // Here progress advances before the yield. The end value still goes through
                // SmoothStep, which clamps progress to 1, so the final alpha equals color.a; the
                // null check covers a target destroyed during the last wait.
                time += Time.deltaTime / duration;
                await UniTask.Yield(cts.Token);
            }

            newColor = new Color(color.r, color.g, color.b, Mathf.SmoothStep(oldA, color.a, time));
            if (target != null)
                target.material.color = newColor;
        }

        public static async void FadeCanvasGroup(CanvasGroup target, float duration, float targetAlpha, bool unscaled = true)
        {
            CancellationTokenSource cts = new CancellationTokenSource();

            if (target == null)
                cts.Cancel();
            await UniTask.Yield(cts.Token);

            float currentAlpha = target.alpha;
            float time = 0;

            while (time < 1)
            {
                if (target == null)
                    cts.Cancel();
                float newAlpha = Mathf.SmoothStep(currentAlpha, targetAlpha, time);
                target.alpha = newAlpha;

                // With unscaled, the default, the fade keeps running while Time.timeScale is 0.
                if (unscaled)
                    time += Time.unscaledDeltaTime / duration;
                else
                    time += Time.deltaTime / duration;

                await UniTask.Yield(cts.Token);
            }

            target.alpha = targetAlpha;
        }
    }
}
