/*
 * Gives QA testers a panel that marks main-line chapter scenes as done by sending ChapterMainList
 * and ChapterMainDone requests through ClientSend.Inst. Button handlers start async routines with
 * Forget. Each routine spaces its requests 100 ms apart, then hides the panel and invokes
 * actionCloseDone. Two routines take their starting point from the cached TimeLast record, and the
 * manual routine reads the input fields, which HideCanvas clears.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    public class QA_MainLine : MonoBehaviour
    {
        public CanvasGroup canvasGroup;
        /// <summary>
        /// Invoked by Close before the panel hides, while actionCloseDone fires when a completion
        /// routine ends.
        /// </summary>
        public Action actionClose;
        public Action actionCloseDone;
        public InputField inputField_A;//chapterMInKey
        public InputField inputField_B;
        public InputField inputField_C;
        private const int Chapter1TargetSceneID = 5; // 第一章目標通過關卡
        public void ShowCanvas()
        {
            canvasGroup.alpha = 1;
            canvasGroup.blocksRaycasts = true;
            canvasGroup.interactable = true;
        }
        public void HideCanvas()
        {
            // The fields are cleared on every hide, so values typed for SetMailLineDone do not
            // carry over to the next opening.
            inputField_A.text = "";
            inputField_B.text = "";
            inputField_C.text = "";
            canvasGroup.alpha = 0;
            canvasGroup.blocksRaycasts = false;
            canvasGroup.interactable = false;
        }
        public void Close()
        {
            actionClose?.Invoke();
            HideCanvas();
        }

        // 全部主線通過
        public void SetAllMainLineDone()
        {
            SetAllMainLineDoneAsync().Forget();
        }
        /// <summary>
        /// Resumes from the cached progress record and marks every remaining scene of every later
        /// chapter done. A TimeLast scene ID of 0 is read as the whole chapter finished, so sending
        /// starts at the next chapter; a missing or unknown chapter key restarts at the first
        /// chapter, scene 1.
        /// </summary>
        private async UniTaskVoid SetAllMainLineDoneAsync()
        {
            WaitingEvent.Trigger(WaitingEventType.StartWaiting);
            List<ChapterMainsClass> allChapters = ChapterMainsTable.Inst.GetAllChapterMains();
            if (allChapters == null || allChapters.Count == 0)
            {
                WaitingEvent.Trigger(WaitingEventType.EndWaiting);
                HideCanvas();
                actionCloseDone?.Invoke();
                return;
            }

            ChapterMainInfo timeLast = CacheData.Inst.SelfInfo?.ChapterMain?.TimeLast;
            string currentChapterKey = timeLast?.ChapterMainKey;
            int currentSceneID = timeLast?.ChapterSceneID ?? 0;

            int startIdx;
            int startSceneIndex;
            if (string.IsNullOrEmpty(currentChapterKey))
            {
                startIdx = 0;
                startSceneIndex = 1;
            }
            else
            {
                int idx = allChapters.FindIndex(c => c.CHAPTER_MAIN_KEY == currentChapterKey);
                if (idx < 0)
                {
                    startIdx = 0;
                    startSceneIndex = 1;
                }
                else if (currentSceneID == 0)
                {
                    startIdx = idx + 1;
                    startSceneIndex = 1;
                    // TimeLast already points at the finished last chapter, so nothing is left to
                    // send.
                    if (startIdx >= allChapters.Count)
                    {
                        WaitingEvent.Trigger(WaitingEventType.EndWaiting);
                        HideCanvas();
                        actionCloseDone?.Invoke();
                        return;
                    }
                }
                else
                {
                    // Example: TimeLast at chapter index 2, scene 3 resumes at chapter 2, scene 4.
                    startIdx = idx;
                    startSceneIndex = currentSceneID + 1;
                }
            }

            for (int i = startIdx; i < allChapters.Count; i++)
            {
                string chapterKey = allChapters[i].CHAPTER_MAIN_KEY;
                List<ChapterSceneData> sceneList = ChapterMainsTable.Inst.FindAllScenesByKey(chapterKey);
                int sceneCount = sceneList != null ? sceneList.Count : 0;
                // A chapter with no scene data is skipped; if that is the starting chapter, the
                // next chapter starts at scene 1, not startSceneIndex.
                if (sceneCount == 0) continue;

                int from = (i == startIdx) ? startSceneIndex : 1;
                ClientSend.Inst.ChapterMainList(new List<string> { chapterKey }, "QA");
                await UniTask.Delay(100);
                for (int sceneID = from; sceneID <= sceneCount; sceneID++)
                {
                    ClientSend.Inst.ChapterMainDone(chapterKey, new List<int> { sceneID }, "QA");
                    await UniTask.Delay(100);
                }
                // Scene 0 closes the chapter, matching the resume rule above. If startSceneIndex
                // is past sceneCount, no scene is sent but the chapter is still closed.
                ClientSend.Inst.ChapterMainDone(chapterKey, new List<int> { 0 }, "QA");
                await UniTask.Delay(100);
            }

            WaitingEvent.Trigger(WaitingEventType.EndWaiting);
            ClientSend.Inst.SelfInfo("QA");
            HideCanvas();
            actionCloseDone?.Invoke();
        }

        // 第一章主线通过
        public void SetMainLine1To5Done()
        {
            SetMainLine1To5DoneAsync().Forget();
        }
        /// <summary>
        /// Marks only the first chapter's scenes, up to Chapter1TargetSceneID or its scene count if
        /// smaller, and never sends scene 0. Early exits come before StartWaiting, so they skip
        /// EndWaiting. Example: 8 scenes and TimeLast at the first chapter, scene 2 give to = 5 and
        /// from = 3, sending 3, 4 and 5.
        /// </summary>
        private async UniTaskVoid SetMainLine1To5DoneAsync()
        {
            List<ChapterMainsClass> allChapters = ChapterMainsTable.Inst.GetAllChapterMains();
            if (allChapters == null || allChapters.Count == 0)
            {
                HideCanvas();
                actionCloseDone?.Invoke();
                return;
            }

            string chapterKey = allChapters[0].CHAPTER_MAIN_KEY;
            List<ChapterSceneData> sceneList = ChapterMainsTable.Inst.FindAllScenesByKey(chapterKey);
            int sceneCount = sceneList != null ? sceneList.Count : 0;
            if (sceneCount == 0)
            {
                HideCanvas();
                actionCloseDone?.Invoke();
                return;
            }

            int to = Mathf.Min(Chapter1TargetSceneID, sceneCount);
            int from = GetChapter1StartSceneID(allChapters, chapterKey, to);
            // The target scenes of the first chapter are already covered.
            if (from > to)
            {
                HideCanvas();
                actionCloseDone?.Invoke();
                return;
            }

            WaitingEvent.Trigger(WaitingEventType.StartWaiting);
            ClientSend.Inst.ChapterMainList(new List<string> { chapterKey }, "QA");
            await UniTask.Delay(100);
            for (int sceneID = from; sceneID <= to; sceneID++)
            {
                ClientSend.Inst.ChapterMainDone(chapterKey, new List<int> { sceneID }, "QA");
                await UniTask.Delay(100);
            }

            WaitingEvent.Trigger(WaitingEventType.EndWaiting);
            ClientSend.Inst.SelfInfo("QA");
            HideCanvas();
            actionCloseDone?.Invoke();
        }

        /// <summary>
        /// Returns the first scene still to send, or to + 1 when none remain. A finished first
        /// chapter or a record in a later chapter gives to + 1; no record, or a key missing from
        /// the table, gives 1.
        /// </summary>
        private int GetChapter1StartSceneID(List<ChapterMainsClass> allChapters, string chapterKey, int to)
        {
            ChapterMainInfo timeLast = CacheData.Inst.SelfInfo?.ChapterMain?.TimeLast;
            if (timeLast == null || string.IsNullOrEmpty(timeLast.ChapterMainKey))
                return 1;
            if (timeLast.ChapterMainKey == chapterKey)
            {
                if (timeLast.ChapterSceneID != 0)
                    return timeLast.ChapterSceneID + 1;
                return to + 1;
            }
            int idx = allChapters.FindIndex(c => c.CHAPTER_MAIN_KEY == timeLast.ChapterMainKey);
            if (idx > 0)
                return to + 1;
            return 1;
        }

        public void SetMailLineDone()
        {
            SetMailLineDoneAsync().Forget();
        }
        /// <summary>
        /// Sends ChapterMainDone for a scene range of the chapter typed in inputField_A. It sends
        /// no chapter list request, no closing scene 0 and no self info request. Nothing is sent
        /// unless both range fields hold text, and int.Parse throws on non-numeric text, ending the
        /// routine before the panel hides.
        /// </summary>
        private async UniTaskVoid SetMailLineDoneAsync()
        {
            string _currentChapterKey = inputField_A.text;
            if (inputField_B.text != "" && inputField_C.text != "")
            {
                int _from = int.Parse(inputField_B.text);
                int _to = int.Parse(inputField_C.text);

                List<int> _listA = new List<int>();
                // Example: from 2 and to 5 add 2, 3, 4 and 5; a to below from, or identical text
                // in both fields, sends only from.
                if (inputField_B.text != inputField_C.text)
                {
                    if (_to > _from)
                    {
                        int _total = 0;
                        for (int i = 0; i < _to; i++)
                        {
                            if (_from + _total > _to)
                                break;
                            _listA.Add(_from + _total);
                            _total++;
                        }
                    }
                    else
                    {
                        _listA.Add(_from);
                    }
                }
                else
                {
                    _listA.Add(_from);
                }

                WaitingEvent.Trigger(WaitingEventType.StartWaiting);
                for (int i = 0; i < _listA.Count; i++)
                {
                    ClientSend.Inst.ChapterMainDone(_currentChapterKey, new List<int> { _listA[i] }, "QA");
                    await UniTask.Delay(100);
                }
                WaitingEvent.Trigger(WaitingEventType.EndWaiting);
            }

            HideCanvas();
            actionCloseDone?.Invoke();
        }
    }
}
