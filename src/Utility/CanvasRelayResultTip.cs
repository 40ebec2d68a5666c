/*
 * Shows a fading tip after a battle that lists the characters who passed a relay baton, one text
 * line per character under a title built from their count. TryShow applies the result to
 * RelayCache, builds the text with BuildText and passes it to TryShowLines, which creates the tip
 * instance and calls Show on it. Show plays the tip at once, or queues it while another tip is
 * playing. Play fills the texts and starts PlayAsync, which fades in, waits, fades out and then
 * plays the next queued entry. A version counter shared by Play, Clear and PlayAsync lets a newer
 * show or a clear stop an older run at its next await.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 戰鬥結算後顯示代班結果。
    /// 加入新顯示內容時，只需要新增一條文字行即可。
    /// </summary>
    public class CanvasRelayResultTip : BaseUIController
    {
        /// <summary>
        /// Delay before fading in, fade length, and base stay time plus extra stay per detail line;
        /// for example, two lines stay 2800 + 2 × 400 = 3600 ms.
        /// </summary>
        private const int SHOW_DELAY_MS = 600;
        private const float FADE_TIME = 0.3f;
        private const int STAY_MS = 2800;
        private const int STAY_PER_LINE_MS = 400;

        private CanvasGroup _panel;
        private Text _txtTitle;
        private Text _txtDetail;
        /// <summary>
        /// Waiting title/lines pairs, capped at MAX_QUEUE entries.
        /// </summary>
        private readonly Queue<KeyValuePair<string, List<string>>> _queue =
            new Queue<KeyValuePair<string, List<string>>>();
        private const int MAX_QUEUE = 3;

        private int _stayMs = STAY_MS;
        /// <summary>
        /// Incremented by each Play and each Clear; a PlayAsync run goes on only while its own
        /// version still equals this value.
        /// </summary>
        private int _showVersion;
        private bool _isPlaying;

        public static void TryShow(RelayResult result)
        {
            if (result == null)
            {
                return;
            }
            CacheData cache = Singleton<CacheData>.Inst;
            if (cache.EnterRecord)
            {
                return;
            }

            // A missing Characters list becomes an empty list so Apply and BuildText can iterate
            // it. The cache is updated before BuildText, so it is updated even when no tip is
            // shown.
            result.Characters ??= new List<RelayBaton>();
            Singleton<RelayCache>.Inst.Apply(result);

            if (!BuildText(result, out string title, out List<string> lines))
            {
                return;
            }

            TryShowLines(title, lines);
        }

        public static void TryShowLines(string title, IReadOnlyList<string> lines)
        {
            // Checked again here because this method is public and can be called without going
            // through TryShow.
            if (string.IsNullOrEmpty(title)
                || Singleton<CacheData>.Inst.EnterRecord)
            {
                return;
            }

            // The tip instance is looked up in the service locator only inside the callback, after
            // CloneRelayResultTip has run; a null lookup drops the tip without showing anything.
            Singleton<BaseCreate>.Inst.CloneRelayResultTip(() =>
            {
                CanvasRelayResultTip tip = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasRelayResultTip>();
                if (tip != null)
                {
                    tip.Show(title, lines);
                }
            });
        }

        public static bool BuildText(RelayResult result, out string title, out List<string> lines)
        {
            lines = new List<string>();

            // Only batons in the Pass state produce a line; a baton flagged NotPlayed gets the
            // NotPlayed text appended to its counted name.
            foreach (RelayBaton baton in result.Characters)
            {
                if (baton.BatonState == RelayBatonState.Pass)
                {
                    string wave = RelayText.Counted(RelayCharacter.Name(baton.CharacterID));
                    lines.Add(baton.NotPlayed ? wave + RelayText.NotPlayed : wave);
                }
            }
            if (lines.Count == 0)
            {
                title = null;
                return false;
            }

            // The title counts only character lines. Example: two passing batons with TodayBatons
            // equal to 4 give the title Gain(2) and three lines, the last being DailyFull.
            title = RelayText.Gain(lines.Count);

            if (result.TodayBatons == 4)
            {
                lines.Add(RelayText.DailyFull);
            }

            return true;
        }

        /// <summary>
        /// 一場戰鬥開始時呼叫：終止上一場可能仍在播放中的 tip 與其排隊，
        /// 並保持淡出結束的狀態，避免卡在畫面上。
        /// </summary>
        public static void ClearForNewBattle()
        {
            // Returns early when no tip has been created, so starting a battle never creates a tip
            // just to clear it.
            if (!Singleton<BaseCreate>.Inst.IsCreateRelayResultTip)
            {
                return;
            }
            CanvasRelayResultTip tip = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasRelayResultTip>();
            if (tip != null)
            {
                tip.Clear();
            }
        }

        private void Clear()
        {
            // Bumping the version makes any running PlayAsync return at its next check. Emptying
            // the queue means nothing resumes after it.
            _showVersion++;
            _queue.Clear();
            _isPlaying = false;
            _panel.DOKill();
            _panel.alpha = 0f;
        }

        public void Show(string title, IReadOnlyList<string> lines)
        {
            if (_isPlaying)
            {
                // Oldest entries are dropped first: with three already waiting, one is dequeued
                // before the new one is added. The lines are copied, so later changes to the
                // caller's list do not alter a waiting entry.
                while (_queue.Count >= MAX_QUEUE)
                {
                    _queue.Dequeue();
                }
                _queue.Enqueue(new KeyValuePair<string, List<string>>(
                    title,
                    lines != null ? new List<string>(lines) : new List<string>()));
                return;
            }

            Play(title, lines);
        }

        private void Play(string title, IReadOnlyList<string> lines)
        {
            var sb = new StringBuilder();
            // Null lines count as zero lines, which hides the detail text and leaves the stay at
            // the 2800 ms base.
            int lineCount = lines != null ? lines.Count : 0;
            for (int i = 0; i < lineCount; i++)
            {
                if (i > 0)
                {
                    sb.Append('\n');
                }
                sb.Append(lines[i]);
            }

            _txtTitle.text = title;
            _txtDetail.text = sb.ToString();
            _txtDetail.gameObject.SetActive(lineCount > 0);
            _stayMs = STAY_MS + STAY_PER_LINE_MS * lineCount;

            // Pre-incrementing gives this run its own version. PlayAsync sets _isPlaying before
            // its first await, so Show calls made after this returns are queued.
            PlayAsync(++_showVersion).Forget();
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();
            _panel = Utilities.Select(RootTransformCache, transform, "img_Panel").GetComponent<CanvasGroup>();
            _txtTitle = Utilities.Select(RootTransformCache, transform, "txt_Title").GetComponent<Text>();
            _txtDetail = Utilities.Select(RootTransformCache, transform, "txt_Detail").GetComponent<Text>();
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            _panel.alpha = 0f;
            ShowCanvas();
        }

        private async UniTaskVoid PlayAsync(int version)
        {
            _isPlaying = true;
            _panel.DOKill();
            _panel.alpha = 0f;

            // Timeline for two lines: 600 ms hidden, a 0.3 s fade in at the start of a 3600 ms
            // stay, a fade out, then 0.3 s more before the next entry, about 4.5 s in all. Each
            // delay is cancelled when the object is destroyed.
            await UniTask.Delay(SHOW_DELAY_MS, cancellationToken: this.GetCancellationTokenOnDestroy());
            if (version != _showVersion)
            {
                return;
            }
            _panel.DOFade(1f, FADE_TIME).SetLink(gameObject);

            await UniTask.Delay(_stayMs, cancellationToken: this.GetCancellationTokenOnDestroy());
            if (version != _showVersion)
            {
                return;
            }
            _panel.DOFade(0f, FADE_TIME).SetLink(gameObject);

            await UniTask.Delay(TimeSpan.FromSeconds(FADE_TIME), cancellationToken: this.GetCancellationTokenOnDestroy());
            if (version != _showVersion)
            {
                return;
            }

            // Only a run that reaches its end clears the playing flag and starts the next queued
            // entry, so queued tips play in arrival order.
            _isPlaying = false;
            if (_queue.Count > 0)
            {
                KeyValuePair<string, List<string>> next = _queue.Dequeue();
                Play(next.Key, next.Value);
            }
        }
    }
}
