/*
 * Holds the fixed entrance data for VS intro cards of club race and duel teams, one spec per
 * GroupInsert module. A spec gives where a card starts and lands, its slide time and start delay,
 * and what happens on arrival. TryGet is the only way to build one, and it returns false for any
 * other module ID. The two duel modules slide in from opposite sides with no delay and no impact.
 * The six team modules arrive in three waves, and each wave pairs one card on the self row with
 * one on the other row.
 */
using UnityEngine;

namespace Utility
{
    /// <summary>
    /// 社團戰及雙人戰隊伍 VS 進場規格 — 以 GroupInsert.enum 的 Insert-local ordinal
    /// 為索引，集中管理出發/抵達位置與起始 delay。
    /// </summary>
    public readonly struct ClubRaceGroupVsEntranceSpec
    {
        /// <summary>
        /// In every spec Origin and Target share the same y, so each card moves only along x.
        /// </summary>
        public readonly Vector3 Origin;
        public readonly Vector3 Target;
        public readonly float Duration;
        public readonly float Delay;
        /// <summary>是否在卡片抵達後觸發 hit_light + 撞擊餘韻（搶球＝false）。</summary>
        public readonly bool HasImpact;
        /// <summary>命中光由角色自身 Spine VsHitLight slot 承接＝true，否則走 mount-hit 節點＝false。</summary>
        public readonly bool UseCharacterLights;
        /// <summary>mount-hit 路徑下的光節點 index。</summary>
        public readonly int HitLightIndex;
        /// <summary>兩條路徑共用的命中光動畫 fallback 名稱。</summary>
        public readonly string HitLightAnim;
        /// <summary>命中 SFX key（"1_VS"/"2_VS"/"3_VS"），null＝無聲。</summary>
        public readonly string ImpactSfx;
        /// <summary>撞擊瞬間是否振動。</summary>
        public readonly bool Vibrate;

        /// <summary>
        /// Impact timing and vibration values are constants rather than per-spec fields, so every
        /// card with an impact uses the same values.
        /// </summary>
        public const float ImpactScalePeak = 1.3f;
        public const float ImpactBounceDuration = 0.115f;
        public const float ImpactRestoreScale = 1f;
        public const float VibrationDuration = 0.23f;
        public const int VibrationStrength = 20;

        private const string HitLightAnim1P = "1P_hit_light";
        private const string HitLightAnim2P = "2P_hit_light";

        /// <summary>
        /// Self cards enter from x 1060 on row y 125, and other cards enter from x -1060 on row y
        /// -75. Both land in one of three slots spaced 320 apart.
        /// </summary>
        private const float SelfOriginX = 1060f;
        private const float OtherOriginX = -1060f;
        private const float SelfY = 125f;
        private const float OtherY = -75f;
        private const float SlotLeftX = -320f;
        private const float SlotMiddleX = 0f;
        private const float SlotRightX = 320f;

        /// <summary>各波次的入場時差。</summary>
        private const float WaveFirstDelay = 0.1f;
        private const float WaveSecondDelay = 0.6f;
        private const float WaveThirdDelay = 1.1f;
        /// <summary>
        /// All six team cards slide for this same time. For a second-wave card, Delay plus Duration
        /// is 0.6 + 0.1 = 0.7 s.
        /// </summary>
        private const float MoveDuration = 0.1f;

        /// <summary>雙人戰兩側起點與滑行時間。</summary>
        private const float DuelOriginX = 1800f;
        /// <summary>
        /// Both duel cards use the same 0.15 s slide and start with no delay.
        /// </summary>
        private const float DuelDuration = 0.15f;

        /// <summary>
        /// The optional arguments default to no impact, mount-hit lights at index 0, and no
        /// animation name, sound or vibration. The duel specs use only these defaults.
        /// </summary>
        private ClubRaceGroupVsEntranceSpec(Vector3 origin, Vector3 target, float duration
            , float delay, bool hasImpact = false, bool useCharacterLights = false
            , int hitLightIndex = 0, string hitLightAnim = null, string impactSfx = null
            , bool vibrate = false)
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

        /// <summary>
        /// Switches on the int value of each GroupInsert member. An unknown ID yields default, with
        /// zero vectors and null strings, and returns false, so callers must check the result.
        /// </summary>
        public static bool TryGet(int moduleId, out ClubRaceGroupVsEntranceSpec spec)
        {
            switch (moduleId)
            {
                // Duel cards: MouseMagic comes from x -1800 on y -100, and Sniper comes from x
                // 1800 on y 100. Both stop at x 0.
                case (int)GroupInsert.MouseMagic:
                    spec = new ClubRaceGroupVsEntranceSpec(
                        new Vector3(-DuelOriginX, -100f, 0f),
                        new Vector3(0f, -100f, 0f),
                        DuelDuration, 0f);
                    return true;

                case (int)GroupInsert.Sniper:
                    spec = new ClubRaceGroupVsEntranceSpec(
                        new Vector3(DuelOriginX, 100f, 0f),
                        new Vector3(0f, 100f, 0f),
                        DuelDuration, 0f);
                    return true;

                // Self-row cards use the character's own lights, the 1P hit animation, a sound key
                // and vibration. Their hit light index follows the landing slot: left 0, middle 1,
                // right 2. Self_Car lands left in wave one, FoulMan in the middle in wave two, and
                // BallKidL right in wave three.
                case (int)GroupInsert.Self_Car:
                    spec = new ClubRaceGroupVsEntranceSpec(
                        new Vector3(SelfOriginX, SelfY, 0f),
                        new Vector3(SlotLeftX, SelfY, 0f),
                        MoveDuration, WaveFirstDelay, hasImpact: true
                        , useCharacterLights: true, hitLightIndex: 0
                        , hitLightAnim: HitLightAnim1P, impactSfx: "1_VS", vibrate: true);
                    return true;

                // Other-row cards use mount-hit lights with the 2P animation, no sound and no
                // vibration. They fill the slots in reverse order: Checker right, Coach middle,
                // Speeder left. Their light index follows the same slot rule, so Checker gets 2.
                case (int)GroupInsert.Checker:
                    spec = new ClubRaceGroupVsEntranceSpec(
                        new Vector3(OtherOriginX, OtherY, 0f),
                        new Vector3(SlotRightX, OtherY, 0f),
                        MoveDuration, WaveFirstDelay, hasImpact: true
                        , useCharacterLights: false, hitLightIndex: 2
                        , hitLightAnim: HitLightAnim2P, impactSfx: null);
                    return true;

                case (int)GroupInsert.Coach:
                    spec = new ClubRaceGroupVsEntranceSpec(
                        new Vector3(OtherOriginX, OtherY, 0f),
                        new Vector3(SlotMiddleX, OtherY, 0f),
                        MoveDuration, WaveSecondDelay, hasImpact: true
                        , useCharacterLights: false, hitLightIndex: 1
                        , hitLightAnim: HitLightAnim2P, impactSfx: null);
                    return true;

                case (int)GroupInsert.FoulMan:
                    spec = new ClubRaceGroupVsEntranceSpec(
                        new Vector3(SelfOriginX, SelfY, 0f),
                        new Vector3(SlotMiddleX, SelfY, 0f),
                        MoveDuration, WaveSecondDelay, hasImpact: true
                        , useCharacterLights: true, hitLightIndex: 1
                        , hitLightAnim: HitLightAnim1P, impactSfx: "2_VS", vibrate: true);
                    return true;

                case (int)GroupInsert.Speeder:
                    spec = new ClubRaceGroupVsEntranceSpec(
                        new Vector3(OtherOriginX, OtherY, 0f),
                        new Vector3(SlotLeftX, OtherY, 0f),
                        MoveDuration, WaveThirdDelay, hasImpact: true
                        , useCharacterLights: false, hitLightIndex: 0
                        , hitLightAnim: HitLightAnim2P, impactSfx: null);
                    return true;

                case (int)GroupInsert.BallKidL:
                    spec = new ClubRaceGroupVsEntranceSpec(
                        new Vector3(SelfOriginX, SelfY, 0f),
                        new Vector3(SlotRightX, SelfY, 0f),
                        MoveDuration, WaveThirdDelay, hasImpact: true
                        , useCharacterLights: true, hitLightIndex: 2
                        , hitLightAnim: HitLightAnim1P, impactSfx: "3_VS", vibrate: true);
                    return true;

                default:
                    spec = default;
                    return false;
            }
        }
    }
}
