/*
 * Runs two parts of a club race screen: a matching panel shown while an opponent is being found,
 * and a countdown written to a time text. InitializeUI resolves every widget by name, and each
 * later step skips any widget it could not find. ShowMatchingPanel first resets through
 * CloseMatchingPanel, then fills the texts and club info, starts the Spine VS animation and the
 * DOTween student tweens, and launches an elapsed-time loop tied to its own cancellation source.
 * CloseMatchingPanel cancels that loop and puts the students back. StartCountdown and
 * StopCountdown run a separate loop against server time, and Cleanup stops both.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Lobby;
using Public.Tools;
using Spine;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.Other;
using Utility.ServiceLocator;
using Utility.Singleton;
using Utility.UI;

namespace Utility
{
    /// <summary>
    /// Nothing here follows a Unity lifecycle, so the matching clock loop and the student tweens
    /// stop only through CloseMatchingPanel or Cleanup. The countdown loop stops through
    /// StopCountdown, Cleanup, or when it reaches zero.
    /// </summary>
    public class ClubRaceGroupMatchingModule
    {
        #region Public UI

        public void InitializeUI(Dictionary<string, GameObject> cache, Transform root)
        {
            _txtTime = Utilities.Select(cache, root, "txt_time")?.GetComponent<Text>();

            _matchingPanel = Utilities.Select(cache, root, "MatchingPanel");
            _txtMatchingClock = Utilities.Select(cache, root, "txt_MatchingClock")?.GetComponent<Text>();
            _txtMatchingPace = Utilities.Select(cache, root, "txt_MatchingPace")?.GetComponent<Text>();
            _txtMatchingCancel = Utilities.Select(cache, root, "txt_MatchingCancel")?.GetComponent<Text>();
            _txtMatchTitle = Utilities.Select(cache, root, "txt_MatchTitle")?.GetComponent<Text>();
            _txtMatchPaceHead = Utilities.Select(cache, root, "txt_MatchPaceHead")?.GetComponent<Text>();
            _txtGuildName = Utilities.Select(cache, root, "txt_GuildName")?.GetComponent<Text>();
            _imgGuildBadge = Utilities.Select(cache, root, "img_GuildBadge")?.GetComponent<Image>();
            _spineMatchVs = Utilities.Select(cache, root, "spine_MatchVs")?.GetComponent<SkeletonGraphic>();

            // These arrays are sized to StudentSpecs so that index i always matches spec i.
            // Entries for objects that were not found stay null and are skipped later.
            _students = new RectTransform[StudentSpecs.Length];
            _studentImages = new Image[StudentSpecs.Length];
            _studentBasePos = new Vector2[StudentSpecs.Length];
            for (var i = 0; i < StudentSpecs.Length; i++)
            {
                var go = Utilities.Select(cache, root, StudentSpecs[i].Name);
                if (go == null) continue;
                _students[i] = go.GetComponent<RectTransform>();
                _studentImages[i] = go.GetComponent<Image>();
                // The layout position is read before any tween moves the student. PlayStudents
                // uses it as the resting point and StopStudents snaps back to it.
                _studentBasePos[i] = _students[i].anchoredPosition;
            }

            var cancelBtn = Utilities.Select(cache, root, "btn_MatchingCancel");
            if (cancelBtn != null)
            {
                // GetOrAddComponent reuses an existing handler, and assigning OnClickCall replaces
                // the previous delegate instead of adding to it.
                var click = cancelBtn.GetOrAddComponent<ClickEventWithSound>();
                click.SoundType = SoundType.Cancel;
                click.OnClickCall = OnClickMatchingCancel;
            }
        }

        /// <summary>
        /// 開啟配對中面板：計時從 0 開始，配速取自目前已選擇的配速
        /// </summary>
        public void ShowMatchingPanel(System.Action onCancelCallback)
        {
            // Closing first clears any previous callback, clock loop and tweens, so repeated calls
            // never leave two clock loops running. It also hides the panel, which is shown again
            // below.
            CloseMatchingPanel();
            if (_matchingPanel == null) return;

            _onMatchingCancel = onCancelCallback;

            // The same clamped index selects both the pace name and the pace color, and PaceColors
            // has three entries.
            var paceIndex = ClubRaceGroupPaceDefine.ClampPace(ClubRaceGroupPaceDefine.SelectedPace);
            if (_txtMatchingPace != null)
            {
                _txtMatchingPace.text = ClubRaceGroupPaceDefine.PaceName[paceIndex].Get();
                _txtMatchingPace.color = PaceColors[paceIndex];
            }
            if (_txtMatchingCancel != null) _txtMatchingCancel.text = MatchingCancel.Get();
            if (_txtMatchTitle != null) _txtMatchTitle.text = MatchTitle.Get();
            if (_txtMatchPaceHead != null) _txtMatchPaceHead.text = MatchPaceHead.Get();

            ApplyMyClub();
            _matchingPanel.SetActive(true);

            PlayVs();
            PlayStudents();

            // A fresh source is created on each show. CloseMatchingPanel cancels and disposes it.
            _matchingClockCts = new CancellationTokenSource();
            RunMatchingClockAsync(_matchingClockCts.Token).Forget();
        }

        public void CloseMatchingPanel()
        {
            // The callback is cleared so that a cancel click after closing does nothing.
            _onMatchingCancel = null;
            // Cancelling before disposing makes the pending Delay in RunMatchingClockAsync throw
            // OperationCanceledException, which ends that loop.
            _matchingClockCts?.Cancel();
            _matchingClockCts?.Dispose();
            _matchingClockCts = null;

            // Restoring the base positions and full opacity means the next PlayStudents starts
            // from the layout, not from a half-finished tween.
            StopStudents();

            if (_matchingPanel != null) _matchingPanel.SetActive(false);
        }

        /// <summary>
        /// 開始比賽倒數計時器（每 100ms 更新一次顯示）
        /// </summary>
        public void StartCountdown(long timeupMillis, long durationMillis)
        {
            if (_txtTime == null) return;
            StopCountdown();

            // The end time is absolute and is compared with ServerTimeStamp values in
            // RunCountdownAsync, which divides the difference by 1000 to get seconds.
            _countdownEndTime = timeupMillis;
            _countdownCts = new CancellationTokenSource();
            RunCountdownAsync(_countdownCts.Token).Forget();
        }

        public void StopCountdown()
        {
            _countdownCts?.Cancel();
            _countdownCts?.Dispose();
            _countdownCts = null;
            _countdownEndTime = 0;
        }

        /// <summary>
        /// 清除時間顯示
        /// </summary>
        public void ClearTimeText()
        {
            // This does not stop a running countdown, which overwrites the text on its next tick.
            if (_txtTime != null) _txtTime.text = "";
        }

        public void Cleanup()
        {
            CloseMatchingPanel();
            StopCountdown();
        }

        #endregion

        #region Private UI

        private void OnClickMatchingCancel()
        {
            // The callback is copied first because CloseMatchingPanel nulls the field. It is
            // invoked after the panel has already closed.
            var cb = _onMatchingCancel;
            CloseMatchingPanel();
            cb?.Invoke();
        }

        /// <summary>
        /// 播放配對 VS 動畫：軌道 0 播 vs_start1 進場後接 vs_loop1 循環；
        /// 軌道 1 於進場動畫播完後疊加 vs_loop2 循環
        /// </summary>
        private void PlayVs()
        {
            if (_spineMatchVs == null) return;

            // Reinitializing with overwrite rebuilds the skeleton, so each show starts the intro
            // from a fresh state.
            _spineMatchVs.Initialize(overwrite: true);
            var state = _spineMatchVs.AnimationState;
            var startEntry = state.SetAnimation(0, VsStartAnimation, loop: false);
            var loopEntry = state.AddAnimation(0, VsLoopAnimation, loop: true, delay: 0f);
            // A zero mix gives a hard cut from the intro to the loop.
            loopEntry.MixDuration = 0f;
            // Track 1 is empty, so this delay counts from now. Using the intro's duration makes
            // the overlay loop begin when the intro ends.
            var layerEntry = state.AddAnimation(1, VsLoopLayerAnimation, loop: true,
                delay: startEntry.Animation.Duration);
            layerEntry.MixDuration = 0f;
        }

        /// <summary>
        /// 學生左右衝撞入場：自位移進場 → 撞擊回彈 → 衰減停穩 → 之後上下浮動循環
        /// </summary>
        private void PlayStudents()
        {
            StopStudents();

            for (var i = 0; i < StudentSpecs.Length; i++)
            {
                var rt = _students[i];
                if (rt == null) continue;

                var spec = StudentSpecs[i];
                // Names containing Blue get side -1; all other names get +1. Example for Blue with
                // base x 100: the student starts at -471, drives to 129 past its base, recoils to
                // 77, swings to 107, and ends at 100.
                var side = spec.Name.Contains("Blue") ? -1f : 1f;
                var baseX = _studentBasePos[i].x;
                var baseY = _studentBasePos[i].y;

                var outgoing = baseX + side * StudentFromX;
                rt.anchoredPosition = new Vector2(outgoing, baseY);
                var studentImage = _studentImages[i];
                if (studentImage != null)
                    studentImage.color = new Color(1f, 1f, 1f, 0f);

                // The phase fractions 0.46, 0.05, 0.17, 0.17 and 0.15 add up to 1, so the whole
                // move lasts HitClip seconds after Delay. For BlueBack the approach alone takes
                // 0.88 × 0.46 ≈ 0.40 s.
                var hitTime = spec.HitClip;
                // SetUpdate(true) makes the sequence run regardless of Time.timeScale.
                var entrance = DOTween.Sequence()
                    .SetUpdate(true)
                    .SetDelay(spec.Delay)
                    .Append(rt.DOAnchorPosX(baseX - side * StudentHitX, hitTime * 0.46f)
                        .SetEase(Ease.InCubic))
                    .AppendInterval(hitTime * 0.05f)
                    .Append(rt.DOAnchorPosX(baseX + side * StudentRecoilX, hitTime * 0.17f)
                        .SetEase(Ease.OutQuad))
                    .Append(rt.DOAnchorPosX(baseX - side * StudentSettleX, hitTime * 0.17f)
                        .SetEase(Ease.InOutSine))
                    .Append(rt.DOAnchorPosX(baseX, hitTime * 0.15f)
                        .SetEase(Ease.OutSine));
                if (studentImage != null)
                    entrance.Insert(0f, studentImage.DOFade(1f, spec.HitClip * 0.12f));
                _studentTweens.Add(entrance);

                // Each float delay counts from now, not from the end of the entrance. Index 5
                // starts at 1.05 + 5 × 0.09 = 1.50 s. Every spec's Delay + HitClip, at most 1.00
                // s, ends before its float begins.
                var floatStartTime = StudentFloatStartDelay + i * StudentFloatStagger;
                // Each yoyo leg takes half of FloatHalfTime and moves y to base minus FloatDist,
                // so a negative FloatDist moves the student up. BlueBack rises 3.36 over 1.6 s and
                // then returns.
                var float_tween = rt
                    .DOAnchorPosY(baseY - spec.FloatDist, spec.FloatHalfTime * 0.5f)
                    .SetEase(Ease.InOutSine)
                    .SetLoops(-1, LoopType.Yoyo)
                    .SetDelay(floatStartTime)
                    .SetUpdate(true);
                _studentTweens.Add(float_tween);
            }
        }

        private void StopStudents()
        {
            foreach (var t in _studentTweens)
            {
                t?.Kill();
            }
            _studentTweens.Clear();

            if (_students != null)
            {
                for (var i = 0; i < _students.Length; i++)
                {
                    // The images array is indexed in parallel with the students array, since
                    // InitializeUI allocates both together.
                    if (_students[i] != null) _students[i].anchoredPosition = _studentBasePos[i];
                    if (_studentImages[i] != null) _studentImages[i].color = Color.white;
                }
            }
        }

        private void ApplyMyClub()
        {
            var myInfo = SocietiesCache.MyInfo;
            // Without club info, the name becomes empty and no sprite is looked up.
            if (_txtGuildName != null) _txtGuildName.text = myInfo?.Name ?? string.Empty;
            if (_imgGuildBadge == null) return;
            var sprite = myInfo != null
                ? SocietiesFlagDefine.GetSprite(SocietiesFlagDefine.IndexOf(myInfo.BadgeID))
                : null;
            _imgGuildBadge.sprite = sprite;
            // The badge is disabled when there is no sprite, instead of drawing an Image that has
            // no sprite.
            _imgGuildBadge.enabled = sprite != null;
        }

        #endregion

        private async UniTaskVoid RunMatchingClockAsync(CancellationToken ct)
        {
            // realtimeSinceStartup ignores time scale, so the clock measures wall time since the
            // panel opened.
            var start = Time.realtimeSinceStartup;
            while (!ct.IsCancellationRequested)
            {
                // Whole seconds are split into minutes and seconds. For example, 125 s is shown as
                // 02:05 after the label.
                var sec = Mathf.FloorToInt(Time.realtimeSinceStartup - start);
                if (_txtMatchingClock != null)
                {
                    _txtMatchingClock.text = string.Format(
                        MatchingClockFormat, MatchingLabel.Get(), sec / 60, sec % 60);
                }

                try
                {
                    // The second argument is ignoreTimeScale, so ticks keep coming even while the
                    // game is paused.
                    await UniTask.Delay(MatchingClockIntervalMs,
                        true, PlayerLoopTiming.Update, ct);
                }
                catch (System.OperationCanceledException)
                {
                    break;
                }
            }
        }

        private async UniTaskVoid RunCountdownAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Server time is read on every tick, so the display follows the server clock
                    // rather than an accumulated local delay.
                    var now = MonoSingleton<GeneralServiceLocator>.Inst.GetService<ServerTimeStamp>().GetTimeStamp();
                    var remain = _countdownEndTime - now;
                    if (remain <= 0)
                    {
                        _txtTime.text = "0";
                        break;
                    }

                    // Rounding up keeps 1 on screen until the end time is reached: 1500 ms shows 2
                    // and 1 ms shows 1. Zero appears only in the branch above, which also ends the
                    // loop.
                    var sec = Mathf.CeilToInt(remain / 1000f);
                    _txtTime.text = sec.ToString();

                    // Unlike the matching clock, this delay follows Time.timeScale. Only the
                    // refresh rate changes, though, because the value comes from server time.
                    await UniTask.Delay(100, ignoreTimeScale: false, cancellationToken: ct);
                }
                catch (System.OperationCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// The clock refreshes four times a second even though it shows whole seconds.
        /// </summary>
        private const int MatchingClockIntervalMs = 250;

        /// <summary>配對中計時格式：`標籤  MM:SS`</summary>
        private const string MatchingClockFormat = "{0}  {1:00}:{2:00}";

        private static readonly SocietiesRaceGroupDefine.Txt MatchingLabel = new(id: 442, fallback: "配對中");
        private static readonly SocietiesRaceGroupDefine.Txt MatchingCancel = new(id: 32236, fallback: "取消配對");
        private static readonly SocietiesRaceGroupDefine.Txt MatchTitle = new(id: 31869, fallback: "尋找對手");
        private static readonly SocietiesRaceGroupDefine.Txt MatchPaceHead = new(id: 31870, fallback: "已選擇配速");

        /// <summary>配對中配速文字：藍 / 綠 / 紅</summary>
        private static readonly Color[] PaceColors = {
            new Color32(52, 130, 174, 255),
            new Color32(54, 149, 106, 255),
            new Color32(191, 98, 93, 255),
        };

        private Text _txtTime;
        private GameObject _matchingPanel;
        private Text _txtMatchingClock;
        private Text _txtMatchingPace;
        private Text _txtMatchingCancel;
        private Text _txtMatchTitle;
        private Text _txtMatchPaceHead;
        private Text _txtGuildName;
        private Image _imgGuildBadge;

        private System.Action _onMatchingCancel;
        private CancellationTokenSource _matchingClockCts;

        private long _countdownEndTime;
        private CancellationTokenSource _countdownCts;

        #region 對戰橫幅動畫

        private const string VsStartAnimation = "vs_start1";
        private const string VsLoopAnimation = "vs_loop1";
        private const string VsLoopLayerAnimation = "vs_loop2";

        /// <summary>學生素材位移量</summary>
        private const float StudentFromX = 571f;
        /// <summary>
        /// These are offsets in anchored-position units from each student's base x, used for the
        /// hit overshoot, the recoil and the settle swing in PlayStudents.
        /// </summary>
        private const float StudentHitX = 29f;
        private const float StudentRecoilX = 23f;
        private const float StudentSettleX = 7f;

        /// <summary>
        /// 浮動起始延遲（秒）
        /// </summary>
        private const float StudentFloatStartDelay = 1.05f;

        /// <summary>
        /// 六件學生依序開始浮動的延遲錯開
        /// </summary>
        private const float StudentFloatStagger = 0.09f;

        /// <summary>
        /// 六件學生：(介面物件名，進場延遲，撞擊拍長，浮動週期，浮動幅度)
        /// </summary>
        private static readonly (string Name, float Delay, float HitClip, float FloatHalfTime, float FloatDist)[]
            StudentSpecs =
            {
                ("img_Student_BlueBack", 0.12f, 0.88f, 3.200f, -3.36f),
                ("img_Student_RedBack", 0.13f, 0.86f, 3.650f, +3.63f),
                ("img_Student_BlueInner", 0.16f, 0.80f, 2.950f, +4.17f),
                ("img_Student_RedInner", 0.17f, 0.78f, 3.380f, -4.03f),
                ("img_Student_BlueMiddle", 0.20f, 0.720f, 3.700f, -3.23f),
                ("img_Student_RedMiddle", 0.21f, 0.700f, 3.150f, +3.49f),
            };

        #endregion

        private SkeletonGraphic _spineMatchVs;
        private RectTransform[] _students;
        private Image[] _studentImages;
        private Vector2[] _studentBasePos;

        /// <summary>
        /// PlayStudents adds two tweens here for each student it found, so that StopStudents can
        /// kill every one of them.
        /// </summary>
        private readonly List<Tween> _studentTweens = new();
    }
}
