/*
 * Plays a skeleton animation of a gate and plaque, and draws a typed name onto the plaque with UI
 * Text glyphs that follow the skeleton. The caller calls Restart to start the entry animation,
 * Focus once the entry has played to move the camera onto the plaque, and Reveal to lay out and
 * animate the name. Two SkeletonGraphic callbacks drive each frame. OnUpdateLocal rewrites bone
 * locals (petal parallax, reveal effects sized to the name) before world transforms are computed.
 * OnUpdateComplete then reads the world transforms to fade petals, scale to cover the parent, move
 * the name layer and hit rect, and raise FocusComplete and RevealComplete.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Newtonsoft.Json.Linq;
using Spine;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    /// <summary>
    /// campus_gate_v22 的 C# 控制器。
    /// Graphic.canvas 取 SkeletonGraphic 建立時就在上層的真 Canvas（不用 GetFirstCanvas），
    /// SkeletonGraphic Initialize/UpdateComplete 驅動骨骼。
    /// </summary>
    public class CampusGateController
    {
        /// <summary>
        /// Animation names looked up in the skeleton data; each is played on its own track below.
        /// </summary>
        private const string AnimEnter = "01_enter";
        private const string AnimIdle = "02_idle_loop";
        private const string AnimFocus = "03_plaque_focus";
        private const string AnimReveal = "05_name_reveal";
        private const string AnimTop = "top";

        /// <summary>
        /// Track indices. Elapsed time is read from TrackTop, so the looping "top" animation works
        /// as the master clock for the other tracks.
        /// </summary>
        private const int TrackCamera = 0;
        private const int TrackIdle = 1;
        private const int TrackTop = 2;
        private const int TrackReveal = 3;

        /// <summary>
        /// Used both as easing lengths in UpdatePetalCameras and as the thresholds that Focus and
        /// CheckMilestones compare track time against.
        /// </summary>
        public const float EntryDuration = 2.5f;
        private const float FocusDuration = 0.7f;
        public const float RevealDuration = 2.6f;

        // config.fit = "COVER"
        private const float ViewportWidth = 841f;
        private const float ViewportHeight = 1870f;

        /// <summary>
        /// Layout values are in design pixels, the same space as the plaque coordinates. They are
        /// multiplied by _scale before being written to bones.
        /// </summary>
        private const float NameCenterX = 709f;
        private const float NameBaselineY = -1154f;
        private const float NameMaxWidth = 309f;
        private const float DefaultAcademyX = 858.5f;
        private const float MaxAcademyX = 879f;
        private const float LetterGap = 4f;
        private const float AcademyGap = 14f;
        private const float AcademyStep = 24f;
        private const float AcademySize = 21f;
        private const float MaxLetterSize = 51f;
        /// <summary>
        /// Width of the name baked into the skeleton: four letters at MaxLetterSize with LetterGap
        /// between them, 4*51 + 3*4 = 216.
        /// </summary>
        private const float BakedWidth = 216f;
        private const int BakedLetterCount = 4;
        /// <summary>
        /// Centre x of each baked letter for that 216 px layout: -108 + 25.5 = -82.5, then steps of
        /// 51 + 4 = 55.
        /// </summary>
        private static readonly float[] BakedPositions = { -82.5f, -27.5f, 27.5f, 82.5f };
        /// <summary>
        /// Glyphs are rendered at twice the layout font size and scaled by 1/2, so they stay sharp
        /// when the layer is scaled up.
        /// </summary>
        private const float GlyphSupersample = 2f;
        /// <summary>
        /// Reference glyphs placed in front of each measured letter. The bottom of their quads
        /// gives the baseline for Latin or full-width text.
        /// </summary>
        private const string BaselineRefLatin = "H";
        private const string BaselineRefCjk = "口";
        /// <summary>
        /// Opposite corners of the plaque in cam_plaque local space. They are used both for the
        /// petal occlusion box and for the click rect.
        /// </summary>
        private static readonly Vector2 PlaqueHitA = new Vector2(475f, -1070f);
        private static readonly Vector2 PlaqueHitB = new Vector2(943f, -1198f);

        public event Action FocusComplete;
        public event Action RevealComplete;

        /// <summary>
        /// Parallel arrays indexed by Petal.Layer. Index 2 is the near layer, the only one faded in
        /// UpdateNearPetalFade.
        /// </summary>
        private static readonly string[] PetalLayers = { "petals_far", "petals_mid", "petals_near" };
        private static readonly float[] PetalDepths = { 0.55f, 1.03f, 1.4f };

        /// <summary>
        /// One particle from petals.json, bound to its cap bone (limits on-screen size), its petal
        /// bone and its slot (alpha).
        /// </summary>
        private class Petal
        {
            public int Layer;
            public Bone Cap;
            public Bone Bone;
            public Slot Slot;
            public float Width;
            public float MaxScreenExtent;
            public float Aspect;
            public float Phase;
            public float Life;
            public float Opacity;
        }

        /// <summary>
        /// Pooled UI objects for one grapheme: a letter with a drop shadow, plus a separate glow
        /// copy in the glow layer. Start is the reveal time in seconds at which this letter begins
        /// to appear.
        /// </summary>
        private class Glyph
        {
            public RectTransform Root;
            public Text Main;
            public Shadow Shadow;
            public RectTransform GlowRoot;
            public Text Glow;
            public BoxOutline GlowOutline;

            public bool HasInk;
            public float Start;
        }

        /// <summary>
        /// Result of ComputeLayout, all in design pixels. Positions holds each letter centre
        /// relative to NameCenterX.
        /// </summary>
        private struct Layout
        {
            public float Size;
            public float Width;
            public float CenterY;
            public float NameCenterX;
            public float AcademyX;
            public float[] Positions;
        }

        private readonly SkeletonGraphic _graphic;
        private readonly RectTransform _hitTarget;
        private readonly Font _font;
        private readonly Skeleton _skeleton;
        private readonly Spine.AnimationState _state;
        /// <summary>
        /// Skeleton data scale that converts design pixels to skeleton units.
        /// </summary>
        private readonly float _scale;
        private readonly bool _valid;

        private Bone _camPlaque;
        /// <summary>
        /// One camera bone per petal layer, plus the scale written to it this frame, which the cap
        /// pass reads right after.
        /// </summary>
        private readonly Bone[] _petalCams = new Bone[3];
        private readonly float[] _petalCamScale = new float[3];
        private readonly List<Petal> _petals = new List<Petal>();
        private Bone _nameAnchor;
        private Bone _halo;
        private Bone _awaken;
        private Bone _writeHead;
        private readonly Bone[] _finish = new Bone[2];
        /// <summary>
        /// Grid of 4 columns by 4 motes. Each column follows one baked letter position and is moved
        /// onto a letter of the real name.
        /// </summary>
        private readonly Bone[,] _motes = new Bone[4, 4];
        private readonly Slot[,] _moteSlots = new Slot[4, 4];
        /// <summary>
        /// Slots that show the baked sample name. They are optional, and their attachments are
        /// removed during a reveal.
        /// </summary>
        private readonly List<Slot> _demoGlyphSlots = new List<Slot>();
        private readonly List<Bone> _academyBones = new List<Bone>();
        private TrackEntry _focusEntry;
        private TrackEntry _revealEntry;
        /// <summary>
        /// Track time at which Focus was accepted. A negative value means not focused yet, which
        /// also blocks a second Focus.
        /// </summary>
        private float _clickTime = -1f;
        private bool _focusNotified;
        private bool _revealNotified;

        private Layout _layout;
        private RectTransform _nameLayer;
        private RectTransform _glowLayer;
        private RectTransform _letterLayer;
        private readonly List<Glyph> _glyphs = new List<Glyph>();
        private int _glyphCount;
        /// <summary>
        /// Set once the reveal has reached RevealDuration, after which glyph colours are no longer
        /// recomputed.
        /// </summary>
        private bool _glyphColorFinal;
        /// <summary>
        /// Last parent size applied by UpdateCoverScale, so the scale is rewritten only when the
        /// size changes.
        /// </summary>
        private Vector2 _lastParentSize;

        public CampusGateController(SkeletonGraphic graphic, TextAsset petals, Font font, RectTransform hitTarget)
        {
            _graphic = graphic;
            _font = font;
            _hitTarget = hitTarget;
            if (_graphic == null) return;

            // Tries to build the skeleton once if it is not built yet. If it is still invalid
            // afterwards, the controller stays invalid and subscribes to nothing.
            if (!_graphic.IsValid) _graphic.Initialize(false);
            if (!_graphic.IsValid)
            {
                Debug.LogError("[CampusGate] SkeletonGraphic 未正確載入 campus_gate_v22");
                return;
            }

            _skeleton = _graphic.Skeleton;
            _state = _graphic.AnimationState;
            // Falls back to 0.01 when there is no data asset.
            _scale = _graphic.skeletonDataAsset != null ? _graphic.skeletonDataAsset.scale : 0.01f;

            // The && means petals are only parsed after all required bones were found. Either
            // failure leaves _valid false, and every public method then returns early.
            _valid = CacheSkeleton() && LoadPetals(petals);
            if (!_valid) return;

            CreateNameLayer();
            // UpdateLocal：此刻骨骼狀態是本幀新值、世界 transform 仍是上一幀，可安全改位置/縮放。
            _graphic.UpdateLocal += OnUpdateLocal;
            // Both handlers are removed in Dispose. That only happens when _valid is true, which
            // matches the only path that adds them here.
            _graphic.UpdateComplete += OnUpdateComplete;
        }

        public bool IsValid
        {
            get { return _valid; }
        }

        /// <summary>
        /// Track time of the looping top track, or 0 when that track is empty, for example before
        /// Restart.
        /// </summary>
        private float Elapsed
        {
            get
            {
                var t = _state.GetCurrent(TrackTop);
                return t == null ? 0f : t.TrackTime;
            }
        }

        /// <summary>
        /// Resets all focus and reveal state and hides the name, then replays the entry from the
        /// setup pose.
        /// </summary>
        public void Restart()
        {
            if (!_valid) return;
            _clickTime = -1f;
            _focusEntry = null;
            _revealEntry = null;
            _focusNotified = false;
            _revealNotified = false;
            HideGlyphs();

            // Clearing first and then setting the setup pose removes leftovers of a previous run,
            // such as a mote attachment set to null. Zero mix keeps the new tracks from blending
            // with the old pose.
            _state.ClearTracks();
            _skeleton.SetToSetupPose();
            _state.SetAnimation(TrackCamera, AnimEnter, false).MixDuration = 0f;
            _state.SetAnimation(TrackIdle, AnimIdle, true).MixDuration = 0f;
            _state.SetAnimation(TrackTop, AnimTop, true).MixDuration = 0f;
            // Applies the pose at once so the first frame after Restart does not show the previous
            // state.
            _graphic.Update(0f);
        }

        /// <summary>
        /// Returns true only for the first call after Restart that comes at least EntryDuration
        /// (2.5 s) into the top track; earlier or repeated calls return false.
        /// </summary>
        public bool Focus()
        {
            if (!_valid || _clickTime >= 0f) return false;

            var elapsed = Elapsed;
            if (elapsed < EntryDuration) return false;

            _clickTime = elapsed;
            _focusEntry = _state.SetAnimation(TrackCamera, AnimFocus, false);
            _focusEntry.MixDuration = 0f;
            return true;
        }

        /// <summary>
        /// Returns false when the name is empty after cleaning, for example only spaces or control
        /// marks. Otherwise it rebuilds the glyphs and restarts the reveal track. It does not
        /// require Focus and can be called again to replace the name.
        /// </summary>
        public bool Reveal(string rawName)
        {
            if (!_valid) return false;

            var graphemes = Graphemes(CleanName(rawName));
            if (graphemes.Count == 0) return false;

            // Order matters: glyph advances must be measured before ComputeLayout, and PlaceGlyphs
            // reads the new _layout.
            BuildGlyphs(graphemes, out var advances);
            _layout = ComputeLayout(advances);
            PlaceGlyphs();
            _glyphColorFinal = false;
            _revealNotified = false;

            _revealEntry = _state.SetAnimation(TrackReveal, AnimReveal, false);
            _revealEntry.MixDuration = 0f;
            return true;
        }

        // ── 骨骼重定位 ─────

        private void OnUpdateLocal(ISkeletonAnimation animated)
        {
            // UpdateLocal 時骨骼狀態是本幀新值（world 還是上一幀）；在此改 bone local，世界統一在 WorldTransform 一次算好。
            var elapsed = Elapsed;
            UpdatePetalCameras(elapsed);
            // The reveal bones are only resized after Reveal has started the reveal track.
            if (_revealEntry != null) RetargetReveal();
        }

        private void OnUpdateComplete(ISkeletonAnimation animated)
        {
            // 世界 transform 剛算完
            UpdateCoverScale();
            UpdateNearPetalFade();
            UpdateNameLayer();
            UpdateHitTarget();
            CheckMilestones();
        }

        /// <summary>
        /// Smootherstep, 6x^5 - 15x^4 + 10x^3, with clamped input. For example 0 maps to 0, 0.5 to
        /// 0.5 and 1 to 1, with zero slope at both ends.
        /// </summary>
        private static float Ease(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * x * (x * (x * 6f - 15f) + 10f);
        }

        /// <summary>
        /// Eases a shared camera value through the entry, then eases it towards a second value over
        /// FocusDuration after the click. Each petal layer camera is then scaled by its depth,
        /// giving parallax.
        /// </summary>
        private void UpdatePetalCameras(float elapsed)
        {
            var entryT = Ease(elapsed / EntryDuration);
            var focusT = _clickTime < 0f ? 0f : Ease((elapsed - _clickTime) / FocusDuration);
            var cameraPos0 = -0.31578946f;
            var cameraPos1 = 0.07407409f;
            var globalScale = cameraPos0 + (cameraPos1 - cameraPos0) * entryT;
            globalScale += (0.35483867f - globalScale) * focusT;

            for (int i = 0; i < _petalCams.Length; i++)
            {
                var depth = PetalDepths[i];
                // Deeper layers react more strongly. A positive globalScale*depth close to 1 makes
                // the scale grow quickly.
                var scale = 1f / (1f - globalScale * depth);
                var cam = _petalCams[i];
                cam.X = -scale * (560.5f + 148.5f * focusT * depth) * _scale;
                cam.Y = scale * (1245f - 111f * focusT * depth) * _scale;
                cam.ScaleX = cam.ScaleY = scale;
                _petalCamScale[i] = scale;
            }

            for (int i = 0; i < _petals.Count; i++)
            {
                var petal = _petals[i];
                // Shrinks a petal whose width × camera scale × aspect would pass MaxScreenExtent.
                // It never enlarges, because the value is capped at 1.
                var capScale = Mathf.Min(1f, petal.MaxScreenExtent / (petal.Width * _petalCamScale[petal.Layer] * petal.Aspect));
                petal.Cap.ScaleX = petal.Cap.ScaleY = capScale;
            }
        }

        // near 層花瓣掃過核心牌面時淡出、離開則平滑回復（靠近畫面時不可遮蔽核心牌面）。
        private void UpdateNearPetalFade()
        {
            // Fades near-layer petals where they overlap the plaque box in world space, and brings
            // them back smoothly as they move away.
            var entry = _state.GetCurrent(TrackTop);
            if (entry == null) return;
            _camPlaque.LocalToWorld(PlaqueHitA.x * _scale, PlaqueHitA.y * _scale, out var ax, out var ay);
            _camPlaque.LocalToWorld(PlaqueHitB.x * _scale, PlaqueHitB.y * _scale, out var bx, out var by);
            var minX = Mathf.Min(ax, bx);
            var maxX = Mathf.Max(ax, bx);
            var minY = Mathf.Min(ay, by);
            var maxY = Mathf.Max(ay, by);
            var root = _skeleton.RootBone;
            // A margin of 40 design pixels, converted to world units using the root bone's x-axis
            // length.
            var occlusionMargin = 40f * _scale * Mathf.Sqrt(root.A * root.A + root.C * root.C);
            var flowSeconds = entry.TrackTime % 60f * 62.8f / 60f;

            for (int i = 0; i < _petals.Count; i++)
            {
                var petal = _petals[i];
                if (petal.Layer != 2) continue;
                // Wraps this petal's position in its lifetime. It fades in over the first 2 s and
                // out over the last 2 s, so a 10 s life is at full alpha from 2 s to 8 s.
                var life = (flowSeconds + petal.Phase) % petal.Life;
                var fade = Mathf.Clamp01(Mathf.Min(life / 2f, (petal.Life - life) / 2f));
                // Distance outside the plaque box along the larger axis. A petal inside the box
                // gets 0.
                var dx = Mathf.Max(Mathf.Max(minX - petal.Bone.WorldX, petal.Bone.WorldX - maxX), 0);
                var dy = Mathf.Max(Mathf.Max(minY - petal.Bone.WorldY, petal.Bone.WorldY - maxY), 0);
                var occlusion = Mathf.Max(dx, dy);
                // The floor is 0.15 inside the box, rising to full strength at one margin away. At
                // half a margin the factor is 0.15 + 0.85*0.5 = 0.575.
                petal.Slot.A = petal.Opacity * fade * (0.15f + 0.85f * Mathf.Min(1f, occlusion / occlusionMargin));
            }
        }

        /// <summary>
        /// Runs after the animation has applied this frame's values. That is why *= and += scale
        /// and shift the animated values rather than compounding across frames.
        /// </summary>
        private void RetargetReveal()
        {
            var lay = _layout;
            var width = lay.Width;
            _nameAnchor.X = lay.NameCenterX * _scale;
            _nameAnchor.Y = lay.CenterY * _scale;

            // Widths scale with the name width plus padding. A 161 px name gives a halo of 261/316
            // ≈ 0.83.
            _halo.ScaleX = (width + 100f) / (BakedWidth + 100f);
            _awaken.ScaleX *= (width + 55f) / (BakedWidth + 55f);
            _writeHead.X *= (width / 2f + 10f) / (BakedWidth / 2f + 10f);
            for (int i = 0; i < _finish.Length; i++)
                _finish[i].X = _finish[i].Data.X * (width / 2f + 18f) / (BakedWidth / 2f + 18f);

            var letterCount = lay.Positions.Length;
            for (int col = 0; col < 4; col++)
            {
                // Spreads the four mote columns over the letters. With 4 letters the columns map
                // to 0..3, with 7 letters to 0,2,4,6, and with 2 letters to 0,0,1,1. A single
                // letter keeps only column 0 and hides the rest.
                var letterIndex = letterCount == 1 ? (col == 0 ? 0 : -1) : Mathf.RoundToInt(col * (letterCount - 1) / 3f);
                for (int slot = 0; slot < 4; slot++)
                {
                    if (letterIndex < 0)
                        _moteSlots[col, slot].Attachment = null;
                    else
                        _motes[col, slot].X += (lay.Positions[letterIndex] - BakedPositions[col]) * _scale;
                }
            }
            // Shifts the academy text by the same amount that ComputeLayout moved AcademyX away
            // from its baked value.
            for (int i = 0; i < _academyBones.Count; i++)
                _academyBones[i].X = _academyBones[i].Data.X + (lay.AcademyX - DefaultAcademyX) * _scale;

            // demo 姓名 slot 清空，保證不出現第二份姓名
            for (int i = 0; i < _demoGlyphSlots.Count; i++)
                _demoGlyphSlots[i].Attachment = null;
        }

        /// <summary>
        /// Cover fit: the larger of the two ratios, so the viewport fills the parent. A 1080×1920
        /// parent gives max(1.284, 1.027) = 1.284, and the extra height is cropped.
        /// </summary>
        private void UpdateCoverScale()
        {
            var parent = _graphic.rectTransform.parent as RectTransform;
            if (parent == null) return;
            var size = parent.rect.size;
            // Skips zero or negative sizes, such as a parent not laid out yet, as well as sizes
            // that have not changed.
            if (size == _lastParentSize || size.x <= 0f || size.y <= 0f) return;
            _lastParentSize = size;
            var scale = Mathf.Max(size.x / ViewportWidth, size.y / ViewportHeight);
            _graphic.rectTransform.localScale = new Vector3(scale, scale, 1f);
        }

        /// <summary>
        /// Converts skeleton world units into the SkeletonGraphic's local UI units. It falls back
        /// to 100 when there is no canvas.
        /// </summary>
        private float PixelsPerUnit
        {
            get
            {
                return _graphic.canvas != null ? _graphic.canvas.referencePixelsPerUnit : 100f;
            }
        }

        /// <summary>
        /// Places the name layer on name_anchor every frame, so the name follows the camera
        /// animation.
        /// </summary>
        private void UpdateNameLayer()
        {
            if (_glyphCount == 0 || _revealEntry == null) return;

            var ppu = PixelsPerUnit;
            _nameLayer.localPosition = new Vector3(_nameAnchor.WorldX * ppu, _nameAnchor.WorldY * ppu, 0f);
            // Design pixels become skeleton units (_scale) and then UI units (ppu), matching the
            // space that PlaceGlyphs lays out in.
            var scale = _nameAnchor.WorldScaleX * _scale * ppu;
            _nameLayer.localScale = new Vector3(scale, scale, 1f);

            var t = Mathf.Min(RevealDuration, _revealEntry.TrackTime);
            if (_glyphColorFinal) return;
            // The final flag is set before the loop. On the frame that reaches RevealDuration the
            // last colours are still written, and later frames return above.
            _glyphColorFinal = t >= RevealDuration;

            for (int i = 0; i < _glyphCount; i++)
            {
                var g = _glyphs[i];
                if (g.HasInk)
                {
                    g.Main.color = EvaluateLetter(g.Start, t);
                    var glow = EvaluateGlow(g.Start, t);
                    g.Glow.color = glow;
                    g.GlowOutline.effectColor = glow;
                }
            }
        }

        /// <summary>
        /// Keeps the click rect over the plaque. The corners go from skeleton space to graphic
        /// local UI units, then to world space, and the size is measured in the parent's local
        /// space.
        /// </summary>
        private void UpdateHitTarget()
        {
            if (_hitTarget == null) return;
            var parent = _hitTarget.parent as RectTransform;
            if (parent == null) return;

            var ppu = PixelsPerUnit;
            _camPlaque.LocalToWorld(PlaqueHitA.x * _scale, PlaqueHitA.y * _scale, out var ax, out var ay);
            _camPlaque.LocalToWorld(PlaqueHitB.x * _scale, PlaqueHitB.y * _scale, out var bx, out var by);
            var graphicTransform = _graphic.rectTransform;
            var aWorld = graphicTransform.TransformPoint(new Vector3(ax * ppu, ay * ppu, 0f));
            var bWorld = graphicTransform.TransformPoint(new Vector3(bx * ppu, by * ppu, 0f));
            var aLocal = parent.InverseTransformPoint(aWorld);
            var bLocal = parent.InverseTransformPoint(bWorld);

            _hitTarget.position = (aWorld + bWorld) * 0.5f;
            _hitTarget.sizeDelta = new Vector2(Mathf.Abs(bLocal.x - aLocal.x), Mathf.Abs(bLocal.y - aLocal.y));
        }

        /// <summary>
        /// Each event fires once per track entry. Restart clears both flags, and Reveal clears only
        /// the reveal flag.
        /// </summary>
        private void CheckMilestones()
        {
            if (!_focusNotified && _focusEntry != null && _focusEntry.TrackTime >= FocusDuration)
            {
                _focusNotified = true;
                FocusComplete?.Invoke();
            }
            if (!_revealNotified && _revealEntry != null && _revealEntry.TrackTime >= RevealDuration)
            {
                _revealNotified = true;
                RevealComplete?.Invoke();
            }
        }

        // ── 姓名處理 ───────────────────────────────────────────

        // 只移除不可見 / bidi 控制字。
        private static string CleanName(string text)
        {
            // Null or empty input gives an empty name.
            if (string.IsNullOrEmpty(text)) return string.Empty;

            string normalized;
            // NFC merges combining sequences where possible. If normalization throws, for example
            // on an unpaired surrogate, the raw text is kept.
            try { normalized = text.Normalize(NormalizationForm.FormC); }
            catch (ArgumentException) { normalized = text; }

            var builder = new System.Text.StringBuilder(normalized.Length);
            foreach (var ch in normalized)
            {
                if (ch <= 31 || ch == 127) continue;
                if (ch >= 0x200B && ch <= 0x200F) continue;
                if (ch >= 0x202A && ch <= 0x202E) continue;
                if (ch >= 0x2060 && ch <= 0x206F) continue;
                builder.Append(ch);
            }
            return builder.ToString().Trim();
        }

        /// <summary>
        /// Splits into text elements, so a surrogate pair or a base letter with combining marks
        /// becomes one glyph.
        /// </summary>
        private static List<string> Graphemes(string s)
        {
            var result = new List<string>();
            var e = StringInfo.GetTextElementEnumerator(s);
            while (e.MoveNext()) result.Add((string)e.Current);
            return result;
        }

        /// <summary>
        /// Sizes letters to fill a width limit, capped at 51 px. Example: three letters with
        /// advance 1.0 give raw 3 and size min(51, 283/3) = 51. The width is 161, AcademyX = 709 +
        /// 80.5 + 14 + 10.5 = 814, and the centres are -55, 0, 55.
        /// </summary>
        private static Layout ComputeLayout(float[] advances)
        {
            var count = advances.Length;
            float raw = 0f;
            foreach (var a in advances) raw += a;

            // 6 個字以下上限 291px；7 個字起回到設計母板上限 309px。
            const float bakedLetterSize = 45f;
            const float nameMaxWidth = NameMaxWidth;
            const float academyExtraLimit = 291f;
            // With eight letters of advance 1 the limit is 309, so size = 281/8 = 35.125 and width
            // = 309.
            var nameWidthLimit = count <= 6 ? Mathf.Min(nameMaxWidth, academyExtraLimit) : nameMaxWidth;
            var size = Mathf.Min(MaxLetterSize, (nameWidthLimit - LetterGap * (count - 1)) / Mathf.Max(raw, 0.5f));
            var totalAdvance = raw * size + LetterGap * (count - 1);
            // That 309 exceeds 291, so the name centre moves left by (14 + 45)/2 = 29.5 to 679.5.
            var shifted = count >= 7 && totalAdvance > academyExtraLimit;
            var nameCenterX = NameCenterX - (shifted ? (AcademyGap + bakedLetterSize) / 2f : 0f);

            var lay = new Layout
            {
                Size = size,
                Width = totalAdvance,
                CenterY = NameBaselineY + 0.45f * size,
                NameCenterX = nameCenterX,
                AcademyX = nameCenterX + totalAdvance / 2f + AcademyGap + AcademySize / 2f,
                Positions = new float[count],
            };
            // Walks from the left edge, putting each centre half an advance in and stepping by
            // advance plus gap.
            var left = -totalAdvance / 2f;
            for (int i = 0; i < count; i++)
            {
                lay.Positions[i] = left + advances[i] * size / 2f;
                left += advances[i] * size + LetterGap;
            }
            return lay;
        }

        /// <summary>
        /// Grows the glyph pool as needed and never shrinks it; unused entries are deactivated.
        /// Advances are returned in em units.
        /// </summary>
        private void BuildGlyphs(List<string> graphemes, out float[] advances)
        {
            _glyphCount = graphemes.Count;
            advances = new float[_glyphCount];

            while (_glyphs.Count < _glyphCount) _glyphs.Add(CreateGlyph(_glyphs.Count));
            // Activates exactly the first _glyphCount glyphs and hides the rest of the pool.
            for (int i = 0; i < _glyphs.Count; i++)
            {
                var active = i < _glyphCount;
                _glyphs[i].Root.gameObject.SetActive(active);
                _glyphs[i].GlowRoot.gameObject.SetActive(active);
            }

            const int measureSize = 100;
            for (int i = 0; i < _glyphCount; i++)
            {
                var g = _glyphs[i];
                var s = graphemes[i];
                g.Main.text = s;
                g.Glow.text = s;
                g.Main.fontSize = measureSize;
                // Geometry alignment is turned off while measuring, so preferredWidth reflects the
                // font advance. It is restored afterwards for centred display. Advances below 0.05
                // em are raised so empty glyphs still take space.
                g.Main.alignByGeometry = false;
                advances[i] = Mathf.Max(0.05f, g.Main.preferredWidth / measureSize);
                g.Main.alignByGeometry = true;

                g.HasInk = !string.IsNullOrWhiteSpace(s);
                // Spreads start times from 0.48 s to 1.34 s. Four letters start at 0.48, 0.767,
                // 1.053 and 1.34, and a single letter starts at 0.48.
                g.Start = 0.48f + (_glyphCount < 2 ? 0f : (float)i / (_glyphCount - 1)) * 0.86f;
                g.Main.color = new Color(1f, 1f, 1f, 0f);
                g.Glow.color = new Color(1f, 1f, 1f, 0f);
                g.GlowOutline.effectColor = new Color(1f, 1f, 1f, 0f);
            }
        }

        /// <summary>
        /// Applies the layout to the pooled glyphs in design pixels inside the name layer.
        /// </summary>
        private void PlaceGlyphs()
        {
            var lay = _layout;
            // Font size is the layout size doubled and rounded, at least 1.
            var fontSize = Mathf.Max(1, Mathf.RoundToInt(lay.Size * GlyphSupersample));
            var glyphScale = 1f / GlyphSupersample;
            var rectSize = lay.Size * GlyphSupersample * 2f;

            for (int i = 0; i < _glyphCount; i++)
            {
                var g = _glyphs[i];
                g.Main.fontSize = fontSize;
                g.Glow.fontSize = fontSize;

                MeasureInkFromBaseline(g.Main, out var bottom, out var top);
                // Centres each glyph's ink vertically, so letters of different scripts share the
                // name baseline rather than their box centres.
                var y = NameBaselineY + (bottom + top) / 2f * glyphScale - lay.CenterY;
                foreach (var rect in new[] { g.Root, g.GlowRoot })
                {
                    rect.sizeDelta = new Vector2(rectSize, rectSize);
                    rect.localScale = new Vector3(glyphScale, glyphScale, 1f);
                    rect.anchoredPosition = new Vector2(lay.Positions[i], y);
                }

                // Effect distances are doubled to offset the 1/2 glyph scale.
                g.Shadow.effectDistance = new Vector2(0.9f, -1.4f) * GlyphSupersample;
                g.GlowOutline.effectDistance = new Vector2(2.4f, 2.4f) * GlyphSupersample;
            }
        }

        // 字面實測：參考字與姓名字同一條 baseline。
        private static void MeasureInkFromBaseline(Text text, out float bottom, out float top)
        {
            // Lays out "H", the CJK reference and the glyph in one generator call. Vertices 0–3
            // and 4–7 are the two reference quads, and the rest belong to the glyph.
            var source = text.text;
            var settings = text.GetGenerationSettings(new Vector2(4096f, 4096f));
            MeasureGenerator.Populate(BaselineRefLatin + BaselineRefCjk + source, settings);
            var verts = MeasureGenerator.verts;
            // Falls back when the glyph produced no quad of its own, assuming ink from the
            // baseline up to 0.7 of the font size.
            if (verts == null || verts.Count <= 8)
            {
                bottom = 0f; top = 0.7f * text.fontSize; return;
            }

            var latin = MinY(verts, 0, 4);
            var cjk = MinY(verts, 4, 8);
            var minY = float.MaxValue;
            var maxY = float.MinValue;
            for (int i = 8; i < verts.Count; i++)
            {
                var y = verts[i].position.y;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
            // Chooses the reference whose script matches the glyph. The bottom of that reference
            // quad is taken as the baseline for ink extents.
            var baseline = IsFullWidthGrapheme(source) ? cjk : latin;
            var pixelsPerUnit = text.pixelsPerUnit > 0f ? text.pixelsPerUnit : 1f;
            bottom = (minY - baseline) / pixelsPerUnit;
            top = (maxY - baseline) / pixelsPerUnit;
        }

        /// <summary>
        /// Lowest y among vertices from index from up to, but not including, index to.
        /// </summary>
        private static float MinY(IList<UIVertex> verts, int from, int to)
        {
            var min = float.MaxValue;
            for (int i = from; i < to; i++) min = Mathf.Min(min, verts[i].position.y);
            return min;
        }

        /// <summary>
        /// Checks only the first code point against CJK, Hangul and fullwidth ranges. The result
        /// decides which reference baseline is used.
        /// </summary>
        private static bool IsFullWidthGrapheme(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            var ch = char.IsSurrogatePair(s, 0) ? char.ConvertToUtf32(s, 0) : s[0];
            return ch >= 0x1100 && ch <= 0x11FF || ch >= 0x2E80 && ch <= 0x9FFF || ch >= 0xAC00 && ch <= 0xD7AF ||
                   ch >= 0xF900 && ch <= 0xFAFF || ch >= 0xFE30 && ch <= 0xFE4F || ch >= 0xFF00 && ch <= 0xFF60 ||
                   ch >= 0xFFE0 && ch <= 0xFFE6 || ch >= 0x20000 && ch <= 0x3FFFF;
        }

        // ── UI 建立 ────────────────────────────────────────────

        private static RectTransform CreateRect(string name, Transform parent)
        {
            // New objects inherit the parent's layer, so they render with the same camera.
            var r = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer }.transform as RectTransform;
            r.SetParent(parent, false);
            r.pivot = r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
            r.sizeDelta = Vector2.zero;
            return r;
        }

        /// <summary>
        /// Centred, non-wrapping, non-clicking text, so a wide glyph is never cut and never blocks
        /// the hit target.
        /// </summary>
        private Text CreateText(GameObject go)
        {
            var t = go.AddComponent<Text>();
            t.font = _font;
            t.fontStyle = FontStyle.Normal;
            t.alignment = TextAnchor.MiddleCenter;
            t.alignByGeometry = true;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.supportRichText = false;
            t.raycastTarget = false;
            return t;
        }

        /// <summary>
        /// Glow objects go under _glowLayer and letters under _letterLayer, so each glow draws
        /// beneath every letter.
        /// </summary>
        private Glyph CreateGlyph(int index)
        {
            var g = new Glyph();

            g.GlowRoot = CreateRect("glow_" + index, _glowLayer);
            g.Glow = CreateText(g.GlowRoot.gameObject);
            g.GlowOutline = g.GlowRoot.gameObject.AddComponent<BoxOutline>();
            g.GlowOutline.halfSampleCountX = 2;
            g.GlowOutline.halfSampleCountY = 2;
            g.GlowOutline.useGraphicAlpha = true;

            g.Root = CreateRect("letter_" + index, _letterLayer);
            g.Main = CreateText(g.Root.gameObject);
            g.Shadow = g.Root.gameObject.AddComponent<Shadow>();
            // useGraphicAlpha lets the shadow fade in together with the letter colour.
            g.Shadow.effectColor = new Color(19f / 255f, 27f / 255f, 40f / 255f, 0.9f);
            g.Shadow.useGraphicAlpha = true;

            return g;
        }

        /// <summary>
        /// Sets _glyphCount to 0, which also stops UpdateNameLayer from running.
        /// </summary>
        private void HideGlyphs()
        {
            _glyphCount = 0;
            for (int i = 0; i < _glyphs.Count; i++)
            {
                _glyphs[i].Root.gameObject.SetActive(false);
                _glyphs[i].GlowRoot.gameObject.SetActive(false);
                _glyphs[i].Main.text = string.Empty;
                _glyphs[i].Glow.text = string.Empty;
            }
        }

        // ── 顏色曲線 ─────────────────────────

        private static Color EvaluateLetter(float start, float t)
        {
            // The letter stays invisible until start, fades in over 0.14 s, warms by start + 0.32,
            // then eases to its final colour by 2.1 s.
            return Evaluate(t,
                (0f, Hex(0xFFF5D5, 0f)), (start, Hex(0xFFF5D5, 0f)),
                (start + 0.14f, Hex(0xFFF7E0, 1f)), (start + 0.32f, Hex(0xFFE5AD, 1f)), (2.1f, Hex(0xEAD5A5, 1f)),
                (RevealDuration, Hex(0xEAD5A5, 1f)));
        }

        private static Color EvaluateGlow(float start, float t)
        {
            // The glow appears just before the letter, peaks at 0.9 alpha, and is gone 0.8 s after
            // start.
            return Evaluate(t,
                (0f, Hex(0xFFCF75, 0f)), (start - 0.04f, Hex(0xFFCF75, 0f)),
                (start + 0.1f, Hex(0xFFEAC3, 0.9f)), (start + 0.45f, Hex(0xFFC66E, 0.22f)), (start + 0.8f, Hex(0xFFC66E, 0f)),
                (RevealDuration, Hex(0xFFC66E, 0f)));
        }

        /// <summary>
        /// Piecewise linear colour over keys in rising time order. Times before the first key hold
        /// the first colour, and times after the last key hold the last.
        /// </summary>
        private static Color Evaluate(float t, params ValueTuple<float, Color>[] keys)
        {
            if (t <= keys[0].Item1) return keys[0].Item2;
            for (int i = 1; i < keys.Length; i++)
            {
                if (t <= keys[i].Item1)
                {
                    var span = keys[i].Item1 - keys[i - 1].Item1;
                    // Two keys at the same time make a jump instead of dividing by zero.
                    var local = span <= 0f ? 1f : (t - keys[i - 1].Item1) / span;
                    return Color.Lerp(keys[i - 1].Item2, keys[i].Item2, local);
                }
            }
            return keys[keys.Length - 1].Item2;
        }

        /// <summary>
        /// Splits 0xRRGGBB into channels from 0 to 1.
        /// </summary>
        private static Color Hex(int rgb, float a)
        {
            return new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f, a);
        }

        /// <summary>
        /// Unhooks the frame callbacks and drops subscribers. It does not destroy the created UI
        /// objects.
        /// </summary>
        public void Dispose()
        {
            if (_graphic == null || !_valid) return;
            _graphic.UpdateLocal -= OnUpdateLocal;
            _graphic.UpdateComplete -= OnUpdateComplete;
            FocusComplete = null;
            RevealComplete = null;
        }

        /// <summary>
        /// One shared generator for every instance, used only for ink measurement.
        /// </summary>
        private static readonly TextGenerator MeasureGenerator = new TextGenerator();

        /// <summary>
        /// Reads petals.json. Each particle names a sprite index, a layer name and numeric width,
        /// extent, phase, life and opacity values. Any error is logged and returns false.
        /// </summary>
        private bool LoadPetals(TextAsset petals)
        {
            if (petals == null) return Fail("petals.json");
            try
            {
                var data = JObject.Parse(petals.text);
                var sprites = (JArray)data["sprites"];
                var particles = (JArray)data["particles"];

                for (int i = 0; i < particles.Count; i++)
                {
                    var p = particles[i];
                    var spriteSize = (JArray)sprites[(int)p["sprite"]]["size"];
                    var layer = (string)p["layer"];
                    var layerIndex = Array.IndexOf(PetalLayers, layer);
                    // The particle index becomes a two-digit id, so particle 3 binds to bones
                    // cap_03 and petal_03.
                    var particleId = i.ToString("00");

                    // Aspect is the sprite's height divided by its width, at least 1, so tall
                    // sprites get a tighter cap in UpdatePetalCameras.
                    var petal = new Petal
                    {
                        Layer = layerIndex,
                        Cap = _skeleton.FindBone("cap_" + particleId),
                        Bone = _skeleton.FindBone("petal_" + particleId),
                        Slot = _skeleton.FindSlot("petal_" + particleId),
                        Width = (float)p["width"],
                        MaxScreenExtent = (float)p["maxScreenExtent"],
                        Aspect = Mathf.Max(1f, (float)spriteSize[1] / (float)spriteSize[0]),
                        Phase = (float)p["phase"],
                        Life = (float)p["life"],
                        Opacity = (float)p["opacity"],
                    };
                    // An unknown layer name or any missing bone or slot fails the whole load.
                    if (petal.Layer < 0 || petal.Cap == null || petal.Bone == null || petal.Slot == null)
                        return Fail("petal_" + particleId);
                    _petals.Add(petal);
                }
                return true;
            }
            catch (Exception e)
            {
                // Catches bad JSON, missing keys and failed casts. Petals added before the failure
                // stay in the list, but the controller remains invalid.
                Debug.LogException(e);
                return false;
            }
        }

        /// <summary>
        /// Looks up every bone and slot that the frame callbacks use, so they can skip null checks.
        /// Any missing required part fails with its name logged.
        /// </summary>
        private bool CacheSkeleton()
        {
            for (int layer = 0; layer < PetalLayers.Length; layer++)
            {
                _petalCams[layer] = _skeleton.FindBone("cam_" + PetalLayers[layer]);
                if (_petalCams[layer] == null) return Fail("cam_" + PetalLayers[layer]);
            }
            _camPlaque = _skeleton.FindBone("cam_plaque");
            _nameAnchor = _skeleton.FindBone("name_anchor");
            _halo = _skeleton.FindBone("name_halo");
            _awaken = _skeleton.FindBone("name_awaken");
            _writeHead = _skeleton.FindBone("name_write_head");
            _finish[0] = _skeleton.FindBone("name_finish_0");
            _finish[1] = _skeleton.FindBone("name_finish_1");
            if (_camPlaque == null || _nameAnchor == null || _halo == null || _awaken == null
                || _writeHead == null || _finish[0] == null || _finish[1] == null)
                return Fail("name fx bones");

            for (int col = 0; col < 4; col++)
            {
                for (int slot = 0; slot < 4; slot++)
                {
                    _motes[col, slot] = _skeleton.FindBone(string.Format("name_mote_{0}_{1}", col, slot));
                    _moteSlots[col, slot] = _skeleton.FindSlot(string.Format("name_mote_{0}_{1}", col, slot));
                    if (_motes[col, slot] == null || _moteSlots[col, slot] == null)
                        return Fail(string.Format("name_mote_{0}_{1}", col, slot));
                }
                // Sample-name slots are optional: only the ones found are cleared during a reveal.
                foreach (var prefix in new[] { "name_shadow_", "name_letter_", "name_letter_glow_" })
                {
                    var slot = _skeleton.FindSlot(prefix + col);
                    if (slot != null) _demoGlyphSlots.Add(slot);
                }
            }

            // Required academy letters and shadows. RetargetReveal shifts all four together.
            foreach (var name in new[] { "plaque_academy_letter_0", "plaque_academy_shadow_0", "plaque_academy_letter_1", "plaque_academy_shadow_1" })
            {
                var bone = _skeleton.FindBone(name);
                if (bone == null) return Fail(name);
                _academyBones.Add(bone);
            }
            return true;
        }

        /// <summary>
        /// Logs what is missing and returns false, so callers can write return Fail(...).
        /// </summary>
        private static bool Fail(string what)
        {
            Debug.LogError("[CampusGate] campus_gate_v22 缺少 " + what);
            return false;
        }

        /// <summary>
        /// The name layer is a child of the graphic, so its local position is in the same units
        /// that PixelsPerUnit converts to.
        /// </summary>
        private void CreateNameLayer()
        {
            _nameLayer = CreateRect("CampusGateNameLayer", _graphic.transform);
            // Glow is created before Letters, and later siblings draw on top, so the glow stays
            // behind the letters.
            _glowLayer = CreateRect("Glow", _nameLayer);
            _letterLayer = CreateRect("Letters", _nameLayer);
        }
    }
}
