/*
 * Immutable entrance-animation parameters looked up by module ID. TryGet maps IDs 0 and 1 to fast
 * duel slides from far off screen to the center line. IDs 2 to 7 become three waves of slot
 * entrances, and each wave pairs one self-side module with one other-side module. Self-side
 * entries come in from the right at y 125 with character lights, an impact sound and vibration;
 * other-side entries come in from the left at y -75 with only a hit light. Any other ID yields the
 * default value and false.
 */
using UnityEngine;

namespace Utility
{
    /// <summary>入場動畫參數表：origin=起始座標、target=目標座標、duration=動畫時長、hasImpact=撞擊事件。</summary>
    public readonly struct VsEntranceSpec
    {
        public readonly Vector3 Origin;
        public readonly Vector3 Target;
        public readonly float Duration;
        /// <summary>
        /// Seconds to wait before the move starts; for slot entrances the wave constants make it
        /// 0.1, 0.6 or 1.1.
        /// </summary>
        public readonly float Delay;
        public readonly bool HasImpact;
        public readonly bool UseCharacterLights;
        /// <summary>
        /// Hit light index, matching the target column: 0 for left, 1 for middle, 2 for right.
        /// </summary>
        public readonly int HitLightIndex;
        public readonly string HitLightAnim;
        /// <summary>
        /// Null when no sound is set; only self-side entries set one.
        /// </summary>
        public readonly string ImpactSfx;
        public readonly bool Vibrate;

        private const string HitLightAnim1P = "1P_hit_light";
        private const string HitLightAnim2P = "2P_hit_light";

        private const float SelfOriginX = 1060f;
        private const float OtherOriginX = -1060f;
        private const float SelfY = 125f;
        private const float OtherY = -75f;
        private const float SlotLeftX = -320f;
        private const float SlotMiddleX = 0f;
        private const float SlotRightX = 320f;
        private const float WaveFirstDelay = 0.1f;
        /// <summary>
        /// Each wave starts 0.5 s after the one before it, giving 0.1, 0.6 and 1.1.
        /// </summary>
        private const float WaveSecondDelay = WaveFirstDelay + 0.5f;
        private const float WaveThirdDelay = WaveSecondDelay + 0.5f;
        private const float MoveDuration = 0.1f;
        /// <summary>
        /// Public constants for the impact bounce and the vibration; they are not stored in any
        /// spec.
        /// </summary>
        public const float ImpactScalePeak = 1.3f;
        public const float ImpactBounceDuration = 0.115f;
        public const float ImpactRestoreScale = 1f;
        public const float VibrationDuration = 0.23f;
        public const int VibrationStrength = 20;

        private const float DuelOriginX = 1800f;
        /// <summary>
        /// Duel entrances travel 1800 units in 0.15 s, while slot entrances travel between 740 and
        /// 1380 units in 0.1 s.
        /// </summary>
        private const float DuelDuration = 0.15f;

        /// <summary>
        /// Only origin, target, duration and delay are required; the optional fields default to no
        /// impact, no lights, index 0, no animation, no sound and no vibration.
        /// </summary>
        private VsEntranceSpec(Vector3 origin, Vector3 target, float duration, float delay,
            bool hasImpact = false, bool useCharacterLights = false, int hitLightIndex = 0, string hitLightAnim = null,
            string impactSfx = null, bool vibrate = false)
        {
            Origin = origin;
            Target = target;
            Duration = duration;
            Delay = delay;
            HasImpact = hasImpact;
            UseCharacterLights = useCharacterLights;
            HitLightIndex = hitLightIndex;
            HitLightAnim = hitLightAnim;
            ImpactSfx = impactSfx;
            Vibrate = vibrate;
        }

        public static bool TryGet(int moduleId, out VsEntranceSpec spec)
        {
            switch (moduleId)
            {
                // 單挑入場，約 0.15 秒滑入。
                case 0:
                    // Module 0 enters from the left at y -100, and module 1 mirrors it from the
                    // right at y 100; neither has a delay or an impact.
                    spec = new VsEntranceSpec(new Vector3(-DuelOriginX, -100f, 0f), new Vector3(0f, -100f, 0f), DuelDuration, 0f);
                    return true;
                case 1:
                    spec = new VsEntranceSpec(new Vector3(DuelOriginX, 100f, 0f), new Vector3(0f, 100f, 0f), DuelDuration, 0f);
                    return true;
                // First wave at 0.1 s: module 3 (self) goes to the left slot and module 6 (other)
                // to the right slot, so the two sides cross.
                case 3:
                    spec = new VsEntranceSpec(new Vector3(SelfOriginX, SelfY, 0f), new Vector3(SlotLeftX, SelfY, 0f), MoveDuration, WaveFirstDelay,
                        hasImpact: true, useCharacterLights: true, hitLightIndex: 0, hitLightAnim: HitLightAnim1P, impactSfx: "1_VS", vibrate: true);
                    return true;
                case 6:
                    spec = new VsEntranceSpec(new Vector3(OtherOriginX, OtherY, 0f), new Vector3(SlotRightX, OtherY, 0f), MoveDuration, WaveFirstDelay,
                        hasImpact: true, useCharacterLights: false, hitLightIndex: 2, hitLightAnim: HitLightAnim2P);
                    return true;
                // Second wave at 0.6 s: modules 4 and 5 both take the middle slot, each on its own
                // row.
                case 4:
                    spec = new VsEntranceSpec(new Vector3(OtherOriginX, OtherY, 0f), new Vector3(SlotMiddleX, OtherY, 0f), MoveDuration, WaveSecondDelay,
                        hasImpact: true, useCharacterLights: false, hitLightIndex: 1, hitLightAnim: HitLightAnim2P);
                    return true;
                case 5:
                    spec = new VsEntranceSpec(new Vector3(SelfOriginX, SelfY, 0f), new Vector3(SlotMiddleX, SelfY, 0f), MoveDuration, WaveSecondDelay,
                        hasImpact: true, useCharacterLights: true, hitLightIndex: 1, hitLightAnim: HitLightAnim1P, impactSfx: "2_VS", vibrate: true);
                    return true;
                // Third wave at 1.1 s: module 2 (other) takes the left slot and module 7 (self)
                // the right; self-side sounds go from "1_VS" to "3_VS" across the waves.
                case 2:
                    spec = new VsEntranceSpec(new Vector3(OtherOriginX, OtherY, 0f), new Vector3(SlotLeftX, OtherY, 0f), MoveDuration, WaveThirdDelay,
                        hasImpact: true, useCharacterLights: false, hitLightIndex: 0, hitLightAnim: HitLightAnim2P);
                    return true;
                case 7:
                    spec = new VsEntranceSpec(new Vector3(SelfOriginX, SelfY, 0f), new Vector3(SlotRightX, SelfY, 0f), MoveDuration, WaveThirdDelay,
                        hasImpact: true, useCharacterLights: true, hitLightIndex: 2, hitLightAnim: HitLightAnim1P, impactSfx: "3_VS", vibrate: true);
                    return true;
                default:
                    spec = default;
                    return false;
            }
        }
    }
}
