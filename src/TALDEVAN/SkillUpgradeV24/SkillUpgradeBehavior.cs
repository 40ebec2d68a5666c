/*
 * Draws an animated experience bar on a UI canvas and keeps its text labels and stat panels in
 * step with it. All timing comes from the shared ExperienceTimeline in `state`. Snap, Retarget,
 * CopyFrom and Evaluate each change that timeline, then call UpdateVisuals. UpdateVisuals pushes
 * the clock to an owned material copy, marks the mesh dirty and rewrites labels and group alphas
 * from the latest level pulse. OnPopulateMesh then rebuilds the mesh from the same state: bevelled
 * plates, a cropped fill, trailing particles and a burst of level-up quads, each quad tagged with
 * a kind and a seed in uv0 for the shader. The file also holds a press-pose curve, rarity colour
 * lookups and serializable session and level records.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TALDEVAN.SkillUpgradeV24 {
/// <summary>The complete shader composition evaluated from one playback clock.</summary>
[RequireComponent(typeof(CanvasRenderer))]
public sealed class UpgradeExperienceBar : MaskableGraphic {
    public Material template;
    public Text progressLabel, characterLabel, gainLabel, levelLabel, hpLabel;
    public CanvasGroup statsGroup, levelGroup, hpGroup;
    public string CharacterName = "霜燄";

    /// <summary>
    /// The main preview runs from 140 to 140 + 135 = 275 XP. Width is the bar length in canvas
    /// units, centred on the origin, so the fill front moves from x = -300 to x = +300.
    /// </summary>
    public const float InitialXp = 140, Gain = 135, FillDuration = .85f, Width = 600f;
    public int LatestGain = (int)Gain;
    public float MaximumXp => state.Capacity;
    public float LevelReveal { get; private set; }
    public float HpReveal { get; private set; }
    /// <summary>
    /// Stays -1 while no level pulse has reached the current clock; the arrow, reveals and level-up
    /// quads all key off this sentinel.
    /// </summary>
    public float LevelFxAge { get; private set; } = -1;
    /// <summary>
    /// Uses the same 1.05 window as the level-up effect block in OnPopulateMesh, so the arrow and
    /// the burst disappear together.
    /// </summary>
    public bool ArrowVisible => LevelFxAge >= 0 && LevelFxAge < 1.05f;

    public readonly ExperienceTimeline state = new ExperienceTimeline();
    public float CurrentXp => state.Current;
    public float TargetXp => state.Target;
    public float VisibleXp => state.Visible;
    public int CharacterLevel => state.Level;
    /// <summary>
    /// Example: with VisibleXp 275 and a capacity of 400 the ratio is 0.6875, so x = -300 + 600 ×
    /// 0.6875 = 112.5. The clamp keeps overflow and negative XP at the bar's ends.
    /// </summary>
    public float FrontX => -Width / 2 + Width * Mathf.Clamp01(VisibleXp / MaximumXp);
    public int VisibleParticles { get; private set; }
    public bool Moving => state.Phase == 1;
    public bool RollingBack => state.Phase == 3;

    /// <summary>
    /// Per-instance copy of `template`, so the _Clock this bar sets doesn't change other graphics
    /// that share the template.
    /// </summary>
    Material owned;
    /// <summary>
    /// True once PreviewMain has seeded the timeline; every other state change clears it so the
    /// next preview starts the 140→275 run again.
    /// </summary>
    bool mainPrepared;

    protected override void OnEnable() {
        base.OnEnable(); raycastTarget = false; Ensure();
    }
    protected override void OnDisable() {
        base.OnDisable();
        // Detaches the material before destroying it, so the graphic never renders with a
        // destroyed material. Destroy is only allowed in play mode, so edit mode uses
        // DestroyImmediate.
        material = null;
        if (owned) { if (Application.isPlaying) Destroy(owned); else DestroyImmediate(owned); }
        owned = null;
    }
    void Ensure() {
        if (!isActiveAndEnabled) return;
        // Creates the copy lazily on the first enabled call that has a template. If there is no
        // template, `material` stays at the Graphic default and no clock is pushed.
        if (!owned && template) {
            // HideAndDontSave keeps the runtime copy out of the hierarchy and out of saved scenes;
            // OnDisable must destroy it explicitly.
            owned = new Material(template) { hideFlags = HideFlags.HideAndDontSave };
            material = owned;
        }
        if (owned) owned.SetFloat("_Clock", state.Clock);
    }
    public void Snap(float xp) { mainPrepared = false; state.Snap(xp); UpdateVisuals(); }
    public void Retarget(float now, float xp, float delay = 0, bool fast = false) {
        mainPrepared = false;
        state.Retarget(now, xp, delay, fast);
        UpdateVisuals();
    }
    public void CopyFrom(UpgradeExperienceBar other, float now) {
        mainPrepared = false;
        // Passes the gap between the caller's time and the other bar's clock, so the copied
        // timeline is expressed against this caller's time base.
        state.CopyFrom(other.state, now - other.state.Clock);
        UpdateVisuals();
    }
    public void PreviewMain(float elapsed) {
        // Seeding happens once per preparation: a snap to 140 followed by a retarget to 275 at
        // time 0. Later calls only move the clock, so scrubbing `elapsed` back and forth replays
        // the same fill.
        if (!mainPrepared) { state.Snap(InitialXp); state.Retarget(0, InitialXp + Gain); mainPrepared = true; }
        Evaluate(elapsed);
    }
    public void Evaluate(float now) { state.Evaluate(now); UpdateVisuals(); }

    void UpdateVisuals() {
        Ensure();
        // The mesh is rebuilt on every update because the fill, particles and burst are generated
        // in OnPopulateMesh rather than animated in the shader alone.
        SetVerticesDirty(); SetMaterialDirty();
        if (progressLabel)
            progressLabel.text = Mathf.RoundToInt(VisibleXp) + " / " + Mathf.RoundToInt(MaximumXp);
        if (characterLabel) characterLabel.text = "Lv." + CharacterLevel + "  " + CharacterName;
        if (gainLabel) gainLabel.text = "+" + LatestGain + " EXP";
        ExperienceTimeline.LevelPulse latest = null;
        // Picks the last pulse in list order whose time has been reached; pulses still in the
        // future are ignored, so seeking back before a pulse hides its panels again.
        foreach (var pulse in state.pulses) if (pulse.time <= state.Clock) latest = pulse;
        LevelFxAge = latest == null ? -1 : state.Clock - latest.time;
        // Level text fades in over pulse ages .18–.36 and HP text over .52–.72, so the two panels
        // appear in sequence after each level-up.
        LevelReveal = latest == null ? 0 : SkillUpgradeGraphic.Smooth(.18f, .36f, LevelFxAge);
        HpReveal = latest == null ? 0 : SkillUpgradeGraphic.Smooth(.52f, .72f, LevelFxAge);
        if (statsGroup) {
            // The stats container is either fully shown or hidden; the staggered fades come from
            // the two inner groups.
            statsGroup.alpha = latest == null ? 0 : 1;
            ((RectTransform)statsGroup.transform).anchoredPosition = new Vector2(0, -132);
        }
        if (levelGroup) {
            // Each group rises by up to 12 units into place as it fades in; the HP group settles
            // at y = -80, below the level group.
            levelGroup.alpha = LevelReveal;
            ((RectTransform)levelGroup.transform).anchoredPosition = new Vector2(0, -12f * (1 - LevelReveal));
        }
        if (hpGroup) {
            hpGroup.alpha = HpReveal;
            ((RectTransform)hpGroup.transform).anchoredPosition = new Vector2(0, -80 - 12f * (1 - HpReveal));
        }
        if (latest != null) {
            if (levelLabel) levelLabel.text = "Lv." + latest.before + " → <color=#6BFF8C>Lv." + latest.after + "</color>";
            if (hpLabel) hpLabel.text = "HP  " + state.HpOf(latest.before) + " → <color=#6BFF8C>" +
                                        state.HpOf(latest.after) + "</color>";
        }
    }

    /// <summary>
    /// Deterministic pseudo-random value in [0, 1), so the same seed gives the same particle layout
    /// every frame and when scrubbing.
    /// </summary>
    static float Hash(float n) => Mathf.Repeat(Mathf.Sin(n * 12.9898f + 78.233f) * 43758.5453f, 1);
    void Quad(VertexHelper vh, Vector2 center, Vector2 size, float kind, float alpha,
              float seed = 0) {
        int i = vh.currentVertCount;
        for (int j = 0; j < 4; j++) {
            // Corners come out as (0,0), (1,0), (1,1), (0,1), and the two triangles 0-1-2 and
            // 0-2-3 cover the quad.
            float u = (j == 1 || j == 2) ? 1 : 0;
            float v = j < 2 ? 0 : 1;
            var vert = UIVertex.simpleVert;
            vert.position = center + Vector2.Scale(new Vector2(u, v) - Vector2.one * .5f, size);
            var c = Color.white; c.a = alpha; vert.color = c;
            // The zw channels carry the effect kind and a per-instance seed to the shader
            // alongside the quad-local UV.
            vert.uv0 = new Vector4(u, v, kind, seed);
            vh.AddVert(vert);
        }
        vh.AddTriangle(i, i + 1, i + 2);
        vh.AddTriangle(i, i + 2, i + 3);
    }

    void Plate(VertexHelper vh, float kind, Vector2 offset, float inset = 0,
               float fill = 1) {
        // Bevelled outline in design pixels; x runs from 6 to 616 and y from 5 to 43.
        var source = new List<Vector2> {
            new Vector2(15.08f, 5), new Vector2(607.18f, 5), new Vector2(616, 13.92f),
            new Vector2(608.34f, 43), new Vector2(11.02f, 43), new Vector2(6, 38.28f)
        };
        // Recentres the outline on (312, 24), flips y, and scales each axis toward the centre by
        // the inset. Example: inset 3.8 gives x × (1 − 3.8/310) ≈ 0.988 and y × (1 − 3.8/19) =
        // 0.8.
        for (int i = 0; i < source.Count; i++)
            source[i] = new Vector2((source[i].x - 312) * (1 - inset / 310),
                                  (24 - source[i].y) * (1 - inset / 19));
        // Fill is cropped in bar-local X after the exact shape has been inset.
        // Thus the replayed EXP level moves through the same beveled interior
        // and isn't a lower-rounded-corner overlay.
        if (fill < 1f) {
            // Example: fill 0.5 gives xmax = -300 + 300 = 0, which keeps the left half of the
            // inset shape.
            float xmax = -Width / 2 + Width * fill;
            var clipped = new List<Vector2>();
            for (int i = 0; i < source.Count; i++) {
                var a = source[i];
                var b = source[(i + 1) % source.Count];
                // One-plane polygon clip: a vertex left of xmax is kept, and each edge that
                // crosses xmax adds its intersection point. The outline stays convex, so the fan
                // below still covers it.
                bool inA = a.x <= xmax, inB = b.x <= xmax;
                if (inA) clipped.Add(a);
                if (inA != inB) clipped.Add(Vector2.Lerp(a, b, (xmax - a.x) / (b.x - a.x)));
            }
            source = clipped;
        }
        // A fill that crops away the whole shape leaves fewer than three points and draws nothing.
        if (source.Count < 3) return;
        int start = vh.currentVertCount;
        foreach (var p in source) {
            var v = UIVertex.simpleVert;
            v.position = p + offset;
            v.color = Color.white;
            // UVs are taken from the position before the offset, so the shifted back plate samples
            // the same gradient as the body.
            v.uv0 = new Vector4((p.x + 312) / 624, (p.y + 19) / 38f, kind, 0);
            vh.AddVert(v);
        }
        // Fan triangulation from the first vertex, valid because the polygon is convex.
        for (int i = 1; i < source.Count - 1; i++) vh.AddTriangle(start, start + i, start + i + 1);
    }

    protected override void OnPopulateMesh(VertexHelper vh) {
        vh.Clear();
        VisibleParticles = 0;
        // Draw order is back to front: shadow, body, sweep, fill, then effects.
        Plate(vh, 0, new Vector2(5, -8));             // exact dark back plate
        Plate(vh, 0, Vector2.zero);                    // ornate stone body
        Plate(vh, 1, Vector2.zero, 3.8f);             // white sweep inside inset
        // Zero XP skips the fill entirely instead of emitting a sliver at the bar's left end.
        if (VisibleXp > 0)
            Plate(vh, 2, Vector2.zero, 5.8f,       // blue level inside inset
                 Mathf.Clamp01(VisibleXp / MaximumXp));
        if (Moving) Quad(vh, new Vector2(FrontX, 0), new Vector2(42, 52), 3f, .75f);
        foreach (var motion in state.motions) {
            if (motion.phase != 1) continue;
            // Up to 18 particles per moving segment, one every 0.042 s starting 0.025 s in;
            // emission times past the segment end are skipped.
            for (int i = 0; i < 18; i++) {
                float t = motion.start + .025f + i * .042f;
                if (t >= motion.end) continue;
                float age = state.Clock - t;
                // Each particle lives 0.22–0.46 s, and seeding by motion.start keeps particles
                // from different segments distinct.
                float life = .22f + Hash(motion.start * 41 + i + 3) * .24f;
                if (age < 0 || age >= life) continue;
                // Spawns at the fill level the eased motion had reached at emission time t, then
                // drifts sideways and rises, fading as alpha = (1 − age/life)^1.4.
                float xp = Mathf.Lerp(motion.a, motion.b, ExperienceTimeline.Ease(
                    (t - motion.start) / (motion.end - motion.start)));
                float x = -Width / 2 + Width * xp / motion.capacity;
                Quad(vh, new Vector2(
                         x + (Hash(motion.start * 41 + i + 5) - .5f) * 100f * age,
                         6 + age * (60 + Hash(motion.start * 41 + i + 7) * 105)),
                     Vector2.one * (7 + Hash(motion.start * 41 + i + 11) * 9), 4,
                     Mathf.Pow(1 - age / life, 1.4f));
                VisibleParticles++;
            }
        }
        if (LevelFxAge >= 0 && LevelFxAge < 1.05f) {
            float a = LevelFxAge;
            // Global fade that the flash, card and streaks share across the 1.05 s burst.
            float fade = 1 - SkillUpgradeGraphic.Smooth(.12f, 1.05f, a);

            // Edge flash and lifting fill.
            Quad(vh, new Vector2(0, 8 + a * 36), new Vector2(750, 96 + a * 34), 5, fade * .86f);
            // Seven wide lifting columns spaced 90 apart from -270; each starts up to .13 s late
            // and lives .72–.94 s.
            for (int i = 0; i < 7; i++) {
                // Both the staggered start and the lifetime come from fixed hash seeds, so the
                // burst looks the same every time it plays.
                float age = a - Hash(i + 65) * .13f, life = .72f + Hash(i + 67) * .22f;
                if (age < 0 || age >= life) continue;
                float visible = SkillUpgradeGraphic.Smooth(0, .1f, age) *
                                (1 - SkillUpgradeGraphic.Smooth(.42f, 1, age / life));
                Quad(vh, new Vector2(-270 + i * 90 + Mathf.Sin(age * 2 + i) * 8,
                                   4 + age * (62 + Hash(i + 69) * 52)),
                     new Vector2(128 + Hash(i + 71) * 65, 86 + Hash(i + 73) * 45),
                     7, visible * .76f, i + 1);
            }
            // Vertical rising comb.
            for (int i = 0; i < 14; i++) {
                // Fourteen thin bars spread across the bar width at about 44.3 units per step,
                // each with its own delay and rise speed.
                float age = a - Hash(i + 41) * .14f, life = .49f + Hash(i + 43) * .36f;
                if (age < 0 || age >= life) continue;
                float visible = SkillUpgradeGraphic.Smooth(0, .045f, age) *
                                (1 - SkillUpgradeGraphic.Smooth(.38f, 1, age / life));
                Quad(vh, new Vector2(-288 + i * 44.30769f + (Hash(i + 45) - .5f) * 10,
                                   -6 + age * (72 + Hash(i + 47) * 100)),
                     new Vector2(3 + Hash(i + 49) * 6, 26 + Hash(i + 51) * 60),
                     8, visible * .88f);
            }
            // Glow motes across the entire EXP bar.
            for (int i = 0; i < 18; i++) {
                // Motes land anywhere across x = -282 to +282, i.e. the full bar width.
                float age = a - Hash(i + 81) * .16f, life = .47f + Hash(i + 83) * .44f;
                if (age < 0 || age >= life) continue;
                float visible = SkillUpgradeGraphic.Smooth(0, .04f, age) *
                                (1 - SkillUpgradeGraphic.Smooth(.4f, 1, age / life));
                Quad(vh, new Vector2(-282 + Hash(i + 85) * 564 +
                                   Mathf.Sin(age * 2 + i) * 5,
                                   age * (72 + Hash(i + 87) * 105)),
                     Vector2.one * (8 + Hash(i + 89) * 11), 4, visible * .95f);
            }
            // Central card and emitter.
            float cardPop = 8 * SkillUpgradeGraphic.Smooth(0, .75f, a);
            // The card appears within .045 s while cardPop lifts it up to 8 units over .75 s.
            float cardAlpha = fade * SkillUpgradeGraphic.Smooth(0, .045f, a);
            Quad(vh, new Vector2(340, 7.5f + cardPop),
                 new Vector2(88 * 1.05f, 108 * 1.05f), 4, cardAlpha * .22f);
            Quad(vh, new Vector2(340, 7.5f + cardPop),
                 new Vector2(53.2f, 0.7f * 108), 6, cardAlpha);
            // Diagonal streaks.
            for (int i = 0; i < 4; i++) {
                // Four streaks start 0.025 s apart near the right end (x = 308 to 371).
                float age = a - i * .025f;
                if (age < 0) continue;
                Quad(vh, new Vector2(308 + i * 21,
                                   -18 + age * (68 + Hash(i) * 55)),
                     new Vector2(3, 21 + Hash(i + 7) * 24.5f), 8,
                     fade * .66f);
            }
            // Central sparkles.
            for (int i = 0; i < 5; i++)
                Quad(vh, new Vector2(306 + Hash(i + 20) * 66.5f,
                                   4 + a * (60 + Hash(i + 26) * 77)),
                     Vector2.one * (5.6f + Hash(i + 23) * 5.6f), 4, fade * .75f);
        }
    }
}

public static class UpgradePressPose {
    // Press.touchDown at 0.092 and release at 0.232.
    public static void Evaluate(float t, out float scale, out float y) {
        // Identity pose outside [0, 0.4), so callers can pass any elapsed time.
        scale = 1; y = 0;
        if (t < 0 || t >= 0.4f) return;
        // Three eased segments: the press shrinks to 0.97 and dips 2 units, the release overshoots
        // to 1.022 and rises 2 units, and the pose then settles back to identity at 0.4.
        if (t < .092f) {
            float u = SkillUpgradeGraphic.Smooth(0, .092f, t);
            scale = Mathf.Lerp(1, .97f, u); y = Mathf.Lerp(0, -2, u);
        } else if (t < .232f) {
            float u = SkillUpgradeGraphic.Smooth(.092f, .232f, t);
            scale = Mathf.Lerp(.97f, 1.022f, u); y = Mathf.Lerp(-2, 2, u);
        } else {
            float u = SkillUpgradeGraphic.Smooth(.232f, .4f, t);
            scale = Mathf.Lerp(1.022f, 1, u); y = Mathf.Lerp(2, 0, u);
        }
    }
}

public static class UpgradeRarity {
    /// <summary>
    /// Parses an HTML hex colour; the success result is ignored, so a bad string returns whatever
    /// TryParseHtmlString leaves in `color`.
    /// </summary>
    static Color C(string hex) {
        ColorUtility.TryParseHtmlString(hex, out var color);
        return color;
    }
    /// <summary>
    /// SR and R have their own colours; any other rarity falls through to the third value.
    /// </summary>
    public static Color Accent(SkillRarity r) => r == SkillRarity.SR ? C("#AA56DF") :
        r == SkillRarity.R ? C("#15B6F1") : C("#E5AB2E");
    public static Color Secondary(SkillRarity r) => r == SkillRarity.SR ? C("#6253CB") :
        r == SkillRarity.R ? C("#3568D0") : C("#C77825");
    public static Color Light(SkillRarity r) => r == SkillRarity.SR ? C("#E0BBFF") :
        r == SkillRarity.R ? C("#B5E9FF") : C("#FFE0A0");
    public static Color Surface(SkillRarity r) => r == SkillRarity.SR ? C("#DFD5EC") :
        r == SkillRarity.R ? C("#D9E8F7") : C("#EDE0BD");
    public static Color Deep(SkillRarity r) => r == SkillRarity.SR ? C("#57436E") :
        r == SkillRarity.R ? C("#3B4F6B") : C("#705335");
    /// <summary>
    /// Only the accent, secondary and light tints are pushed to the material.
    /// </summary>
    public static void Apply(Material m, SkillRarity r) {
        if (!m) return;
        m.SetColor("_Accent", Accent(r));
        m.SetColor("_Secondary", Secondary(r));
        m.SetColor("_LightTint", Light(r));
    }
}

[Serializable]
public sealed class UpgradeSession {
    public string skillId = "frost", skillName = "冰霜充能", characterName = "霜燄";
    public int skillLevel = 1, maxSkillLevel = 10, characterXp = 140;
    public SkillRarity rarity;
    public Texture icon;
    public Vector4 iconUv = new Vector4(.239f, .22f, .761f, .78f);
    public Vector4 iconClip = new Vector4(0, 0, 1, 1);
    public Vector2 sourcePosition = new Vector2(-388, 240);
    /// <summary>
    /// Requirement table: levels 8–12 each need 400 XP, and HP rises by 300 per level.
    /// </summary>
    public ExperienceLevel[] experienceLevels = {
        new ExperienceLevel(8, 400, 3000), new ExperienceLevel(9, 400, 3300),
        new ExperienceLevel(10, 400, 3600), new ExperienceLevel(11, 400, 3900),
        new ExperienceLevel(12, 400, 4200)
    };
}

[Serializable]
public sealed class ExperienceLevel {
    public int level, requiredXp, hp;
    public ExperienceLevel(int level, int requiredXp, int hp) {
        this.level = level; this.requiredXp = requiredXp; this.hp = hp;
    }
}
}
