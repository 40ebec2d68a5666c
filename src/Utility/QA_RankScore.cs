/*
 * Drives a QA panel that injects a test ranked score. SetRankScore shows the waiting indicator and
 * calls LobbyCreate.CloneCurrentRank. In its callback it reads the two input fields as score and
 * max score and raises CurrentRankEvent.UpdateRankData with a fixed period and the current time.
 * It then hides the panel and closes all panels; HideCanvas clears both fields.
 */
using System;
using Lobby;
using UnityEngine;
using UnityEngine.UI;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    public class QA_RankScore : MonoBehaviour
    {
        public CanvasGroup canvasGroup;
        public Action actionClose;
        public Action actionCloseAll;
        public InputField inputField;

        public InputField inputFieldMax;

        public void ShowCanvas()
        {
            canvasGroup.alpha = 1;
            canvasGroup.blocksRaycasts = true;
            canvasGroup.interactable = true;
        }

        // ReSharper disable Unity.PerformanceAnalysis
        public void HideCanvas()
        {
            // The fields are cleared on every hide, so the next open starts empty.
            inputField.text = "";
            inputFieldMax.text = "";
            canvasGroup.alpha = 0;
            canvasGroup.blocksRaycasts = false;
            canvasGroup.interactable = false;
        }

        public void Close()
        {
            actionClose?.Invoke();
            HideCanvas();
        }


        public void SetRankScore()
        {
            // The waiting indicator starts before the async clone and is ended first in the
            // callback, whatever the inputs hold.
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            Singleton<LobbyCreate>.Inst.CloneCurrentRank(() =>
            {
                WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                // If either field is empty, nothing further happens and the panel stays open.
                if (inputField.text != "" && inputFieldMax.text != "")
                {
                    int getScore = int.Parse(inputField.text);
                    int getMaxScore = int.Parse(inputFieldMax.text);
                    // The period bounds are fixed literals, parsed with the local offset and
                    // converted to Unix seconds.
                    long TimeComingStart = DateTimeOffset.Parse("2026-01-01 00:00:00").ToUnixTimeSeconds();
                    long TimeComingEnd = DateTimeOffset.Parse("2026-12-31 00:00:00").ToUnixTimeSeconds();
                    // The device's current time in Unix seconds is passed in the server_time
                    // position.
                    long server_time = DateTimeOffset.Now.ToUnixTimeSeconds();
                    CurrentRankEvent.Trigger(CurrentRankEventType.UpdateRankData,
                        TimeComingStart, TimeComingEnd, server_time, getScore, 1, getMaxScore);
                    HideCanvas();
                    actionCloseAll?.Invoke();
                }
            });
        }
    }
}
