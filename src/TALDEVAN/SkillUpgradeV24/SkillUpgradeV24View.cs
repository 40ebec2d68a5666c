/*
 * Drives a skill upgrade presentation on a UI canvas. Begin must be called first; it validates a
 * session and resets state. TryPresent then validates each upgrade result and accepts it: the
 * first plays the main sequence, and later ones switch to a rapid card with pooled particle and
 * lift pulses. Every accepted result also retargets the shared experience bar. Advance, driven by
 * Update unless manualClock is set, moves Clock forward. Refresh then ages the pulses, scales
 * their exposure by how much they overlap, writes the texts, fades the experience group and
 * evaluates the bar. It raises Settled once everything has come to rest.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TALDEVAN.SkillUpgradeV24
{
    public sealed class SkillUpgradeV24View : MonoBehaviour
    {
        public SkillUpgradeSequence main;
        public GameObject rapidRoot;
        public SkillUpgradeGraphic rapidCard;
        public RectTransform pulseRoot;
        public RectTransform experienceRoot;
        public Material particleMaterial;
        public Material liftMaterial;
        public Text rapidName, rapidOldLevel, rapidNewLevel, rapidDelta, rapidDescription;
        public CanvasGroup experienceGroup;
        public UpgradeExperienceBar experienceBar;
        public bool showExperience = true;
        public float experienceHideAt = float.PositiveInfinity;
        public bool manualClock;
        public float Clock { get; private set; }
        public int SkillLevel { get; private set; }
        public int AcceptedCount { get; private set; }
        public PresentationMode Mode { get; private set; }
        public float TargetExperience { get; private set; }
        public int ActivePulseCount
        {
            get
            {
                int count = 0;
                foreach (Pulse pulse in pool) if (pulse.active) count++;
                return count;
            }
        }
        /// <summary>
        /// Idle until the first accepted result, Main while the main sequence plays, Complete after
        /// it stops, and Rapid for any result accepted after Idle.
        /// </summary>
        public enum PresentationMode { Idle, Main, Rapid, Complete,
        // Members its callers also use.
        None
    }
        public event Action<int> Presented;
        public event Action Settled;
        public bool Ready { get { return configured; } }
        /// <summary>
        /// At most nine results per session, and only while the skill is below its maximum level.
        /// </summary>
        public bool CanPresent { get { return configured && isActiveAndEnabled && SkillLevel < maxLevel && AcceptedCount < 9; } }

        /// <summary>
        /// Request ids of accepted results, compared ordinally, so a repeated id is refused.
        /// </summary>
        readonly HashSet<string> acceptedIds = new HashSet<string>(StringComparer.Ordinal);
        readonly List<Pulse> pool = new List<Pulse>();
        readonly System.Random random = new System.Random();
        string skillId, skillName;
        int maxLevel;
        SkillRarity rarity;
        bool configured, settled;
        /// <summary>
        /// Starting at -100 makes the first acceptance count as not consecutive and leaves the
        /// reveal fade long finished.
        /// </summary>
        float lastAccepted = -100f, experienceReveal = -100f;
        /// <summary>
        /// Holds the main graphic's first icon, used for sessions that bring no icon of their own.
        /// </summary>
        Texture defaultIcon;

        float mainStarted;
        UpgradeResult last;

        sealed class Pulse
        {
            public UpgradeHaloGraphic particles;
            public UpgradeLiftGraphic lift;
            public float birth;
            public bool active;
        }

        /// <summary>
        /// The main sequence is switched off here and moved only through main.Advance, and its
        /// texts are written by Refresh.
        /// </summary>
        void Awake() { if (main) { main.enabled = false; main.externalText = true; }
            ClearVisuals(); }
        /// <summary>
        /// Unscaled time keeps the presentation running when the game's time scale is zero.
        /// </summary>
        void Update() { if (!manualClock && configured) Advance(Time.unscaledDeltaTime); }
        void OnDisable() { if (configured) CancelVisuals(); }

        public void Begin(UpgradeSession session)
        {
            if (session == null || string.IsNullOrWhiteSpace(session.skillId) || session.skillLevel < 1 ||
                session.maxSkillLevel > 10 || session.maxSkillLevel < session.skillLevel) throw new ArgumentException("Invalid skill session (levels must be within 1..10)");
            var probe = new ExperienceTimeline();
            // A throwaway timeline checks the XP rows and the start amount first, so a bad session
            // throws before any state on this view changes.
            probe.Configure(session.experienceLevels, session.characterXp);

            ClearVisuals(); acceptedIds.Clear();
            // settled starts true so Settled fires only after a result has been accepted.
            AcceptedCount = 0; Clock = 0f; lastAccepted = -100f; last = null; settled = true;
            skillId = session.skillId; skillName = session.skillName ?? "";
            maxLevel = session.maxSkillLevel; SkillLevel = session.skillLevel; rarity = session.rarity;
            experienceBar.state.Configure(session.experienceLevels, session.characterXp);
            experienceBar.CharacterName = session.characterName ?? "";
            experienceBar.LatestGain = 0; experienceBar.Evaluate(0f);
            TargetExperience = session.characterXp;
            main.graphic.source = session.sourcePosition;
            main.graphic.rarity = rapidCard.rarity = rarity;
            if (!defaultIcon) defaultIcon = main.graphic.icon;
            main.graphic.icon = rapidCard.icon = session.icon ? session.icon : defaultIcon;
            main.graphic.iconUV = rapidCard.iconUV = session.iconUv;
            main.graphic.iconClip = rapidCard.iconClip = session.iconClip;
            configured = true; Mode = PresentationMode.Idle;
        }

        public void SetSourceFrom(RectTransform sameCanvasCard)
        {
            if (!sameCanvasCard) throw new ArgumentNullException("sameCanvasCard");
            // The card centre goes to world space and then into the main graphic's local space,
            // which only works when both share the canvas.
            main.graphic.source = main.graphic.rectTransform.InverseTransformPoint(
                sameCanvasCard.TransformPoint(sameCanvasCard.rect.center));
        }

        public bool TryPresent(UpgradeResult result, out string reason)
        {
            reason = null;
            float nextTarget = 0f;
            if (!CanPresent) reason = "Session is inactive or skill reached its limit";
            else if (result == null || string.IsNullOrWhiteSpace(result.requestId) || result.skillId != skillId) reason = "Result id and matching skill id are required";
            else if (acceptedIds.Contains(result.requestId)) reason = "Duplicate transaction";
            else if (result.fromLevel != SkillLevel || result.toLevel != SkillLevel + 1 || result.toLevel > maxLevel || result.experienceGain < 0) reason = "Result is out of order, out of range or has negative XP";
            else
            {
                nextTarget = TargetExperience + result.experienceGain;
                // LevelAt throws at or beyond the profile's limit, so a gain that would reach it
                // is refused up front.
                if (nextTarget >= experienceBar.state.Limit) reason = "Experience profile needs the next level row";
            }
            if (reason != null) return false;

            // The result is copied with null strings replaced by empty ones so that Refresh can
            // join them without checks.
            last = new UpgradeResult
            {
                requestId = result.requestId,
                skillId = result.skillId,
                fromLevel = result.fromLevel,
                toLevel = result.toLevel,
                experienceGain = result.experienceGain,
                effectLabel = result.effectLabel ?? "",
                effectBefore = result.effectBefore ?? "",
                effectAfter = result.effectAfter ?? "",
                effectDelta = result.effectDelta ?? "",
                descriptionRichText = result.descriptionRichText ?? ""
            };
            // Results within 0.35 s of the previous acceptance count as rapid taps; the first one
            // never does, since lastAccepted starts at -100.
            bool isConsecutive = Clock - lastAccepted <= 0.35f;
            lastAccepted = Clock;
            SkillLevel = last.toLevel; AcceptedCount++; acceptedIds.Add(last.requestId);
            TargetExperience = nextTarget;
            settled = false; experienceBar.LatestGain = last.experienceGain;

            if (Mode == PresentationMode.Idle)
            {
                main.gameObject.SetActive(true); rapidRoot.SetActive(false);
                mainStarted = Clock;
                main.PlayConfirmed(new UpgradePresentation
                {
                    skillNameZh = skillName,
                    fromLevel = last.fromLevel, toLevel = last.toLevel
                });
                // The 2.75 s delay matches the moment Refresh starts fading the bar in during the
                // main sequence.
                experienceBar.Retarget(Clock, TargetExperience, 2.75f, false);
                Mode = PresentationMode.Main;
            }
            else
            {
                bool entering = Mode != PresentationMode.Rapid;
                if (entering) { main.ResetPreview(); main.gameObject.SetActive(false); rapidRoot.SetActive(true); experienceReveal = Clock; }
                // Moving the reveal back 0.32 s puts the fade, which runs from 0.16 s to 0.32 s,
                // at full at once.
                if (isConsecutive) experienceReveal = Clock - 0.32f;
                // Entering rapid mode delays the fill by 0.16 s, when the fade starts; consecutive
                // taps jump the bar straight to the target.
                experienceBar.Retarget(Clock, TargetExperience, entering ? 0.16f : 0f, isConsecutive);
                Mode = PresentationMode.Rapid; SpawnPulse();
            }
            // Refresh runs before Presented so listeners see the new texts and exposure.
            Refresh(); Presented?.Invoke(SkillLevel);
            return true;
        }

        void SpawnPulse()
        {
            Pulse pulse = null;
            // Inactive pulses are reused; a new pair of objects is made only when every pooled
            // pulse is live.
            foreach (Pulse candidate in pool) if (!candidate.active) { pulse = candidate; break; }
            if (pulse == null)
            {
                pulse = new Pulse();
                pulse.particles = Make<UpgradeHaloGraphic>("ClickParticles"); pulse.particles.template = particleMaterial;
                pulse.lift = Make<UpgradeLiftGraphic>("ClickLift"); pulse.lift.template = liftMaterial;
                pool.Add(pulse);
            }
            pulse.active = true; pulse.birth = Clock;
            pulse.lift.gameObject.SetActive(true);
            pulse.particles.gameObject.SetActive(true);
            // The newest particles draw above older pulses under the same parent.
            pulse.particles.transform.SetAsLastSibling();
            pulse.lift.rarity = pulse.particles.rarity = rarity;
            // Next's upper bound is exclusive, so the seed lies in 0.001..999.999 and the count in
            // 16..24.
            pulse.particles.randomSeed = random.Next(1, 1000000) / 1000f;
            pulse.particles.particleCount = random.Next(16, 25);
            pulse.particles.Evaluate(0f); pulse.lift.Evaluate(0f);
        }

        T Make<T>(string name) where T : Component
        {
            var go=new GameObject(name,typeof(RectTransform),typeof(CanvasRenderer));
            // Each pulse object is sized 1080 by 2400 under pulseRoot, keeping local placement
            // because worldPositionStays is false.
            var rt=go.GetComponent<RectTransform>(); rt.SetParent(pulseRoot,false); rt.sizeDelta=new Vector2(1080f,2400f); return go.AddComponent<T>();
        }

        public void Advance(float delta)
        {
            // Negative, NaN or infinite steps are ignored, so Clock never runs backwards or turns
            // invalid.
            if (!configured || delta < 0f || float.IsNaN(delta) || float.IsInfinity(delta)) return;
            Clock += delta;
            if (Mode == PresentationMode.Main)
            {
                main.Advance(delta);
                // Main becomes Complete as soon as the main sequence stops playing.
                if (!main.Playing) Mode = PresentationMode.Complete;
            }
            Refresh();
        }

        void Refresh()
        {
            float haloLoad = 0f, liftLoad = 0f;
            foreach (Pulse entry in pool)
            {
                if (!entry.active) continue;
                float age = Clock - entry.birth;
                // Pulses retire after 1.45 s; the envelopes of live ones add up to the load used
                // below.
                if (age >= 1.45f) { entry.active = false; entry.particles.gameObject.SetActive(false); entry.lift.gameObject.SetActive(false); }
                else { haloLoad += UpgradeHaloGraphic.Envelope(age); liftLoad += UpgradeLiftGraphic.Envelope(age); }
            }
            foreach (Pulse entry in pool)
            {
                if (!entry.active) continue;
                float age = Clock - entry.birth;
                // Dividing by the load keeps overlaps from brightening: envelopes 0.8 and 0.6 give
                // a load of 1.4, so each gets about 0.71, while a load of 1 or less leaves
                // exposure at 1.
                entry.particles.exposure = 1f / Mathf.Max(1f, haloLoad);
                // Counted after retirement, so three live pulses give each 1 / 2.7.
                entry.particles.particleExposure = 1f / Mathf.Max(1f, ActivePulseCount * 0.9f);
                entry.particles.Evaluate(age);
                entry.lift.exposure = .85f / Mathf.Max(1f, liftLoad);
                entry.lift.Evaluate(age);
            }
            if (last != null)
            {
                // Builds the effect line from the label, the before and after values and the
                // delta.
                var levelText = last.effectLabel + "  " + last.effectBefore + " → " + last.effectAfter + "   " + last.effectDelta;
                main.skillName.text = rapidName.text = skillName;
                main.bonus.text = rapidDelta.text = levelText;
                main.description.text = rapidDescription.text = last.descriptionRichText;
                rapidOldLevel.text = "Lv." + last.fromLevel; rapidNewLevel.text = "Lv." + last.toLevel;
            }
            if (Mode == PresentationMode.Rapid)
            {
                // The rapid card is evaluated at a fixed 3, and tapTime carries the time since the
                // last tap.
                rapidCard.tapTime = Clock - lastAccepted; rapidCard.Evaluate(3f);
                experienceRoot.anchoredPosition = new Vector2(0f, -393f);
                experienceGroup.alpha = SkillUpgradeGraphic.Smooth(.16f, .32f, Clock - experienceReveal);
            }
            else if (Mode == PresentationMode.Main || Mode == PresentationMode.Complete)
            {
                // local is the time since the bar's fill began, which is 2.75 s after the main
                // sequence starts.
                float mainTime = Clock - mainStarted; float local = mainTime - 2.75f;
                // The fade-out ends at 4.2 s or 1.5 s after the last level pulse; a pulse at 3.6 s
                // gives an end of 5.1 s, fading from 4.8.
                float end = 4.2f; if (experienceBar.state.pulses.Count > 0) { var pulse=experienceBar.state.pulses[experienceBar.state.pulses.Count - 1]; end=Mathf.Max(end,pulse.time - mainStarted + 1.5f); }
                experienceGroup.alpha = SkillUpgradeGraphic.Smooth(0f, .18f, local) * (1f - SkillUpgradeGraphic.Smooth(end - .3f, end, mainTime));
                // The bar rises 8 units, from -401 to -393, while it fades in over 0.18 s.
                experienceRoot.anchoredPosition = new Vector2(0f, -393f - 8f * (1f - SkillUpgradeGraphic.Smooth(0f, .18f, local)));
            }
            else experienceGroup.alpha = 0f;
            if (!showExperience) experienceGroup.alpha = 0f;
            else if (Clock > experienceHideAt) experienceGroup.alpha *= 1f - SkillUpgradeGraphic.Smooth(experienceHideAt, experienceHideAt + .3f, Clock);
            experienceBar.Evaluate(Clock);
            bool xpDone = experienceBar.state.motions.Count == 0 || Clock >= experienceBar.state.motions[experienceBar.state.motions.Count - 1].end;
            bool xpPulsesDone = experienceBar.state.pulses.Count == 0 || Clock >= experienceBar.state.pulses[experienceBar.state.pulses.Count - 1].time + 0.72f;
            // Settled fires once per batch of accepted results: outside Main, with no live pulses,
            // every bar motion ended, 0.72 s past the last level pulse, and the bar faded out
            // unless in rapid mode.
            if (!settled && Mode != PresentationMode.Main && ActivePulseCount == 0 && xpDone && xpPulsesDone && (Mode == PresentationMode.Rapid || experienceGroup.alpha == 0f)) { settled = true; Settled?.Invoke(); }
        }

        void ClearVisuals()
        {
            // The null checks let this run from Awake before every reference is assigned.
            if (main) { main.ResetPreview(); main.gameObject.SetActive(false); }
            if (rapidRoot) rapidRoot.SetActive(false);
            if (experienceGroup) experienceGroup.alpha = 0f;
            foreach (Pulse pulse in pool) { pulse.active = false; pulse.particles.gameObject.SetActive(false); pulse.lift.gameObject.SetActive(false); }
            Mode = PresentationMode.Idle;
        }

        public void CancelVisuals()
        {
            ClearVisuals();
            // The bar jumps to the accepted total so that no half-played fill remains, and settled
            // is set without raising Settled.
            if (configured) { experienceBar.Snap(TargetExperience); experienceBar.Evaluate(Clock); }
            settled = true;
        }
    }

    public static class UpgradeCanvasSpace
    {
        /// <summary>Converts global canvas units to pixels of the scale-invariant root canvas.</summary>
        public static float Scale(Graphic graphic)
        {
            // Without a canvas the scale falls back to 1.
            if (!graphic.canvas) return 1f;
            var rootRect = (RectTransform)graphic.canvas.rootCanvas.transform;
            // The length of one local x unit measured in root canvas space.
            return rootRect.InverseTransformVector(graphic.rectTransform.TransformVector(Vector3.right)).magnitude;
        }

    }

    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class UpgradeDimGraphic:MaskableGraphic
    {
        /// <summary>
        /// Two rows of two vertices make a single quad; more entries would add bands.
        /// </summary>
        static readonly float[]Rows=new[]{0f, 1f};
        /// <summary>
        /// Every row keeps full alpha, so the quad has one colour.
        /// </summary>
        public static float Fade(float y) {return 1f;}
        public static void Fill(VertexHelper vh,Rect rect,Color color)
        {int first=vh.currentVertCount; foreach(float v in Rows) for(int h=0;h<2;h++)
            {UIVertex vert=UIVertex.simpleVert; vert.position=new Vector2(Mathf.Lerp(rect.xMin,rect.xMax,h),Mathf.Lerp(rect.yMin,rect.yMax,v)); var fade=Fade(v); vert.color=new Color(color.r,color.g,color.b,color.a*fade); vert.uv0=Vector4.zero; vh.AddVert(vert);} 
            // Vertices go left then right per row, so i and i+1 are the lower pair and i+2 and i+3
            // the upper pair, giving two triangles per band, offset from any vertices already
            // present.
            for(int r=0;r<Rows.Length-1;r++){int i=first+r*2; vh.AddTriangle(i,i+1,i+3); vh.AddTriangle(i,i+3,i+2);} }
        /// <summary>
        /// Switching off raycasting keeps the dim layer from catching input.
        /// </summary>
        protected override void OnEnable() {base.OnEnable();raycastTarget=false;}
        protected override void OnPopulateMesh(VertexHelper vh){vh.Clear();Fill(vh,rectTransform.rect,color);}
    }

}
