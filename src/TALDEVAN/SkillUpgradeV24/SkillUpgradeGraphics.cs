/*
 * Renders two full-screen upgrade effects as MaskableGraphics whose look comes mostly from a
 * per-instance material: rising ribbons and motes, and a front halo with particles. Each component
 * copies its template once, then pushes its age, rarity colours, canvas scale and tuning values
 * into that copy. It also pushes them into the mask material Unity may substitute, via
 * GetModifiedMaterial and a Canvas.willRenderCanvases hook. Evaluate(age) is the single driver: it
 * stores the age, refreshes the uniforms and dirties mesh and material. OnPopulateMesh emits quads
 * only while the age lies in [0, Lifetime), tagging each with a kind and a seed in uv0.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TALDEVAN.SkillUpgradeV24 {
/// <summary>
///   A ribbon field.  The ribbons, motes, root masks and the fire mask are
///   needed together, so the graphic generates them once; every slot/layer
///   choice is a cheap visibility switch.
/// </summary>
[RequireComponent(typeof(CanvasRenderer))]
public sealed class UpgradeLiftGraphic : MaskableGraphic {
    public Material template;
    public SkillRarity rarity;
    /// <summary>
    /// Sent to the shader as _LayerSelect and _ElementSelect; the mesh is identical for any value.
    /// </summary>
    public int layerSelection;
    public int elementSelection;
    public const float Lifetime = 1.45f;
    Material owned;

    public Material InstanceMaterial => owned;
    public float Age { get; private set; } = -1f;
    public Vector2 focus = new Vector2(0, 210);
    public float exposure = 1f;
    public float exportScale = 1f, fieldScale = 1.8f;

    /// <summary>
    /// Fades from 1 toward 0 between ages 0.05 and 1.45, ending with the mesh cutoff at Lifetime.
    /// </summary>
    public static float Envelope(float age) => 1 - SkillUpgradeGraphic.Smooth(.05f, Lifetime, age);

    protected override void OnEnable() {
        base.OnEnable(); raycastTarget = false; Ensure();
        // Refreshing just before every canvas render keeps _GeometryScale current when the canvas
        // scale changes between Evaluate calls.
        Canvas.willRenderCanvases += RefreshCanvasSpace;
    }
    protected override void OnDisable() {
        // Unsubscribed before teardown so the static event doesn't call into a disabled component.
        Canvas.willRenderCanvases -= RefreshCanvasSpace;
        base.OnDisable();
        material = null;
        if (owned) { if (Application.isPlaying) Destroy(owned); else DestroyImmediate(owned); }
        owned = null;
    }
    void Ensure() {
        // The graphic remains inert while its scene GameObject (and therefore
        // this component) is disabled; OnEnable re-runs Ensure afterwards.
        if (!isActiveAndEnabled) return;
        if (!owned && template) {
            owned = new Material(template) {
                name = "Rising ribbons and motes (independent clock)",
                hideFlags = HideFlags.HideAndDontSave
            };
            material = owned;
        }
        Apply(owned);
    }
    void RefreshCanvasSpace() { Apply(owned); Apply(m_MaskMaterial); }
    void Apply(Material m) {
        if (!m) return;
        m.SetFloat("_GeometryScale", UpgradeCanvasSpace.Scale(this));
        m.SetFloat("_Age", Age);
        m.SetFloat("_LiftScale", fieldScale);
        m.SetFloat("_LayerSelect", layerSelection);
        m.SetFloat("_ElementSelect", elementSelection);
        m.SetFloat("_Exposure", exposure);
        m.SetFloat("_ExportScale", exportScale);
        UpgradeRarity.Apply(m, rarity);
    }
    /// <summary>
    /// When masking is active, the base returns a stencil material copy; applying the uniforms here
    /// keeps masked rendering in step with the owned copy.
    /// </summary>
    public override Material GetModifiedMaterial(Material b) {
        var m = base.GetModifiedMaterial(b);
        Apply(m);
        return m;
    }
    public void Evaluate(float age) {
        Age = age;
        Ensure();
        Apply(m_MaskMaterial);
        SetVerticesDirty();
        SetMaterialDirty();
    }

    /// <summary>
    /// Every quad covers the same 800 × 1400 area centred at focus + (0, 150), clipped horizontally
    /// to [start, end] of that width. Example: with the default focus, y spans 210 + 150 ± 700,
    /// i.e. -340 to 1060.
    /// </summary>
    void Quad(VertexHelper vh, float kind, float seed, float start = 0, float end = 1) {
        int start_i = vh.currentVertCount;
        for (int j = 0; j < 4; j++) {
            float u = (j == 1 || j == 2) ? end : start;
            float v = j < 2 ? 0 : 1;
            var pos = focus + new Vector2((u - .5f) * 800, 150 + (v - .5f) * 1400);
            var vert = UIVertex.simpleVert;
            vert.position = pos; vert.color = color; vert.uv0 = new Vector4(u, v, kind, seed);
            vh.AddVert(vert);
        }
        vh.AddTriangle(start_i, start_i + 1, start_i + 2);
        vh.AddTriangle(start_i, start_i + 2, start_i + 3);
    }

    protected override void OnPopulateMesh(VertexHelper vh) {
        vh.Clear();
        // An age of -1 (the initial value) or one past 1.45 gives an empty mesh.
        if (Age < 0 || Age >= Lifetime) return;
        // 110 quads in all: 7 root mask, 16 ribbons, 2 × 32 sliced strips, 20 motes and 3
        // fire-mask layers. The shader tells them apart by kind and seed.
        for (int i = 0; i < 7; i++) Quad(vh, 4, i + 90); // root mask
        for (int i = 0; i < 16; i++) Quad(vh, 0, i);     // primary ribbons
        for (int i = 0; i < 2; i++)
            for (int j = 0; j < 32; j++) Quad(vh, 2, i, j / 32f, (j + 1) / 32f);
        for (int i = 0; i < 20; i++) Quad(vh, 1, i + 30);
        for (int i = 0; i < 3; i++) Quad(vh, 3, i);      // cycling fire mask
    }
}

/// <summary>The front halo and independently evaluated particles.</summary>
[RequireComponent(typeof(CanvasRenderer))]
public sealed class UpgradeHaloGraphic : MaskableGraphic {
    public Material template;
    public Vector2 focus = new Vector2(0, 210);
    public const float Lifetime = 1.45f;
    public float exposure = 1f, particleExposure = 1f, randomSeed = 31.7f, exportScale = 1f;
    public SkillRarity rarity;
    public int particleCount = 20;
    public bool hideParticles, spriteOnly;
    Material owned;

    /// <summary>
    /// Fades over the first 0.65 s, much sooner than the 1.45 s cutoff in OnPopulateMesh.
    /// </summary>
    public static float Envelope(float age) => 1 - SkillUpgradeGraphic.Smooth(0, 650 / 1000f, age);

    public float Age { get; private set; }
    public Material InstanceMaterial => owned;

    protected override void OnEnable() {
        base.OnEnable();
        raycastTarget = false;
        Ensure();
        Canvas.willRenderCanvases += RefreshCanvasSpace;
    }
    protected override void OnDisable() {
        Canvas.willRenderCanvases -= RefreshCanvasSpace;
        base.OnDisable();
        material = null;
        if (owned) { if (Application.isPlaying) Destroy(owned); else DestroyImmediate(owned); }
        owned = null;
    }
    void Ensure() {
        if (!isActiveAndEnabled) return;
        if (!owned && template) {
            owned = new Material(template) {
                name = "Front halo and random particles (independent click)",
                hideFlags = HideFlags.HideAndDontSave
            };
            material = owned;
        }
        Apply(owned);
    }
    void RefreshCanvasSpace() {
        Apply(owned);
        Apply(m_MaskMaterial);
    }
    void Apply(Material m) {
        if (!m) return;
        m.SetFloat("_GeometryScale", UpgradeCanvasSpace.Scale(this));
        m.SetFloat("_ExportScale", exportScale);
        // With the default focus.y of 210 this gives 785.44.
        m.SetFloat("_RiseTop", focus.y + 575.44f);
        m.SetFloat("_PulseAge", Age);
        m.SetFloat("_Exposure", exposure);
        m.SetFloat("_ParticleExposure", particleExposure);
        m.SetFloat("_RandomSeed", randomSeed);
        m.SetFloat("_SpriteOnly", spriteOnly ? 1 : 0);
        UpgradeRarity.Apply(m, rarity);
    }
    public override Material GetModifiedMaterial(Material b) {
        var m = base.GetModifiedMaterial(b);
        Apply(m);
        return m;
    }
    public void Evaluate(float age) {
        Age = age;
        Ensure();
        Apply(m_MaskMaterial);
        SetVerticesDirty();
        SetMaterialDirty();
    }
    void Quad(VertexHelper vh, Vector2 size, float alpha, float kind, float seed = 0) {
        int i = vh.currentVertCount;
        for (int j = 0; j < 4; j++) {
            float u = (j == 1 || j == 2) ? 1 : 0, v = j < 2 ? 0 : 1;
            var p = focus + Vector2.Scale(new Vector2(u, v) - Vector2.one * .5f, size);
            var q = UIVertex.simpleVert;
            q.position = p;
            q.color = new Color(1, 1, 1, alpha);
            q.uv0 = new Vector4(u, v, kind, seed);
            vh.AddVert(q);
        }
        vh.AddTriangle(i, i + 1, i + 2);
        vh.AddTriangle(i, i + 2, i + 3);
    }
    protected override void OnPopulateMesh(VertexHelper vh) {
        vh.Clear();
        if (Age < 0 || Age >= Lifetime) return;
        // Sprite-only mode draws just one 128-unit quad of kind 1 with seed 0, and neither the
        // halo nor the particles.
        if (spriteOnly) { Quad(vh, new Vector2(128, 128), 1f, 1f); return; }
        // The halo is a single 1080 × 1500 quad centred on focus.
        Quad(vh, new Vector2(1080f, 1500f), 1f, 0f);
        if (hideParticles) return;
        // Particle quads have zero size and carry only their index as seed, so any visible extent
        // has to come from the shader.
        for (int i = 0; i < particleCount; i++) Quad(vh, Vector2.zero, 1f, 1f, i);
    }
}
}
