/*
 * Specializes the skill cell for the deck. It hides shards, supplies deck-specific icon scales,
 * and drives both the replace-hint bob and the source-card lift on the child node named by
 * NodeRoot. CacheHintTarget finds that node once and records its resting anchored position, which
 * later animations and restores measure from. The hint tween and the lift tween both move the Y
 * position of that same node, each relative to the recorded base.
 */
using UnityEngine;
using DG.Tweening;

namespace Lobby
{
    /// <summary>
    /// 甲板上技能 cell actor。replace hint 與來源卡上浮都作用在 NodeRoot 節點上，並負責甲板的 icon scale。
    /// </summary>
    public class SkillCellUsingActor : SkillCellActor
    {
        protected override string NodeRoot => "scale";

        protected override bool ShowShard => false;
        // 甲板版 icon scale
        private const float ICON_SCALE_R_DECK = 1.296f;
        private const float ICON_SCALE_SR_DECK = 1.224f;
        private const float ICON_SCALE_SSR_DECK = 0.864f;
        protected override float IconScaleR => ICON_SCALE_R_DECK;
        protected override float IconScaleSr => ICON_SCALE_SR_DECK;
        protected override float IconScaleSsr => ICON_SCALE_SSR_DECK;

        // 甲板版 replace hint 浮起量/振幅/半週期/相位間隔
        private const float HINT_LIFT = 12f;
        private const float HINT_WAVE_AMPLITUDE = 6f;
        private const float HINT_WAVE_HALF_DURATION = 0.45f;
        private const float HINT_WAVE_PHASE_STEP = 0.15f;

        /// <summary>
        /// Null until CacheHintTarget finds the NodeRoot child; RestoreReplaceHint uses this to
        /// decide whether to fall back to the base class.
        /// </summary>
        private RectTransform _hintTarget;
        private Vector2 _hintBasePosition;

        // 來源卡候選上浮：偏移同 HINT_LIFT
        private const float SOURCE_LIFT_DURATION = 0.15f;
        private Tween _sourceLiftTween;
        private bool _isSourceLifted;

        /// <summary>
        /// With these values the node bobs between base+6 and base+18, each half-swing taking 0.45
        /// s, forever. A waveIndex of 2 starts it 0.3 s into the cycle, which staggers neighbouring
        /// cells. If the node is not found, the base class tween is used instead.
        /// </summary>
        protected override Tween CreateReplaceHintTween(int waveIndex)
        {
            if (!CacheHintTarget()) return base.CreateReplaceHintTween(waveIndex);
            var liftY = _hintBasePosition.y + HINT_LIFT;
            // 起點設在浮起中心 - 振幅，之後在中心上下擺動
            _hintTarget.anchoredPosition = new Vector2(_hintBasePosition.x, liftY - HINT_WAVE_AMPLITUDE);
            var tween = _hintTarget
                .DOAnchorPosY(liftY + HINT_WAVE_AMPLITUDE, HINT_WAVE_HALF_DURATION)
                .SetEase(Ease.InOutSine)
                .SetLoops(-1, LoopType.Yoyo)
                .SetLink(gameObject);
            // 相位錯開直接 seek 在這支 tween 上
            tween.Goto(waveIndex * HINT_WAVE_PHASE_STEP, true);
            return tween;
        }

        protected override void RestoreReplaceHint()
        {
            if (_hintTarget == null)
            {
                base.RestoreReplaceHint();
                return;
            }
            // Snaps back to the recorded base position.
            _hintTarget.anchoredPosition = _hintBasePosition;
        }

        protected override void SetSourceLift(bool value)
        {
            // A repeated request for the same state is ignored, so the lift tween is not
            // restarted.
            if (_isSourceLifted == value) return;
            if (!CacheHintTarget()) return;// 尚未建構完成：不設工作態，_isSourceLifted 未動，好讓之後同 cell 的請求能重來

            _isSourceLifted = value;
            // Killing the previous tween keeps a half-finished lift and a lowering from both
            // driving Y.
            _sourceLiftTween?.Kill();
            // Lifting targets base+12, the centre height of the hint bob; lowering returns to
            // base, either way over 0.15 s.
            var targetY = _hintBasePosition.y + (value ? HINT_LIFT : 0f);
            _sourceLiftTween = _hintTarget
                .DOAnchorPosY(targetY, SOURCE_LIFT_DURATION)
                .SetEase(Ease.OutCubic)
                .SetLink(gameObject);
        }

        private bool CacheHintTarget()
        {
            if (_hintTarget != null) return true;
            _hintTarget = transform.Find(NodeRoot) as RectTransform;
            if (_hintTarget == null) return false;
            // Recorded only on the first successful lookup, so the base is wherever the node sat
            // at that moment.
            _hintBasePosition = _hintTarget.anchoredPosition;
            return true;
        }
    }
}
