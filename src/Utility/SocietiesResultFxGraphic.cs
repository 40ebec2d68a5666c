using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    /// <summary>
    /// Lightweight procedural graphic for Victory / Defeat result effects.
    /// Draws plain coloured geometry with the graphic's own color; no texture
    /// and no extra shader.
    ///
    /// Shapes:
    /// - <see cref="Shape.Streak"/> — a vertical beam spanning the rect, solid
    ///   at the center column and fading horizontally to transparent at both
    ///   flanks.
    /// - <see cref="Shape.Spotlight"/> — a beacon growing from a thin top width
    ///   to the full rect width at the bottom; transparent at the top and
    ///   growing more opaque toward the bottom edge.
    /// - <see cref="Shape.Shine"/> — a solid slanted highlight band running
    ///   from the bottom-left to the top-right of the rect.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class SocietiesResultFxGraphic : MaskableGraphic
    {
        public enum Shape
        {
            Streak = 0,
            Spotlight = 1,
            Shine = 2,
        }

        /// <summary>
        /// Not serialized, so every instance starts as Streak and must be set through FxShape.
        /// </summary>
        private Shape _shape = Shape.Streak;

        public Shape FxShape
        {
            get => _shape;
            set
            {
                _shape = value;
                // Without marking vertices dirty, a new shape would not appear until something
                // else rebuilt the mesh.
                SetVerticesDirty();
            }
        }

        // ---------- Tunables ----------
        const float SpotTopWidthRatio = 0.12f;   // top edge width / rect width
        const float SpotMidRatio = 0.30f;        // mid Y = top - height * ratio
        const float SpotMidAlpha = 0.55f;
        const float SpotBottomAlpha = 0.85f;
        const float ShineBandRatio = 0.40f;      // band width / rect width

        protected override void Awake()
        {
            base.Awake();
            // Set in Awake, so any inspector value is overwritten and the effect never blocks taps
            // on controls beneath it.
            raycastTarget = false;
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            // AddQuad takes its start index from currentVertCount, so the buffer must start empty.
            vh.Clear();
            var r = rectTransform.rect;
            var c = (Color32)color;

            // A value outside the enum matches no case and leaves an empty mesh.
            switch (_shape)
            {
                case Shape.Streak: PopulateStreak(vh, r, c); break;
                case Shape.Spotlight: PopulateSpotlight(vh, r, c); break;
                case Shape.Shine: PopulateShine(vh, r, c); break;
            }
        }

        // ---------- Shapes ----------

        /// <summary>
        /// Centered vertical beam stretched to the full rect, with alpha
        /// falling off horizontally away from the center column toward both
        /// side edges. Built from two quads, one per flank.
        /// </summary>
        static void PopulateStreak(VertexHelper vh, Rect r, Color32 solid)
        {
            var transparent = WithAlpha(solid, 0f);
            float cx = r.center.x;

            // Left flank: solid at the center column, fades horizontally toward
            // the left edge.
            AddQuad(vh,
                bl: new Vector2(r.xMin, r.yMin),
                br: new Vector2(cx, r.yMin),
                tr: new Vector2(cx, r.yMax),
                tl: new Vector2(r.xMin, r.yMax),
                cbl: transparent, cbr: solid, ctr: solid, ctl: transparent);

            // Right flank: mirror.
            AddQuad(vh,
                bl: new Vector2(cx, r.yMin),
                br: new Vector2(r.xMax, r.yMin),
                tr: new Vector2(r.xMax, r.yMax),
                tl: new Vector2(cx, r.yMax),
                cbl: solid, cbr: transparent, ctr: transparent, ctl: solid);
        }

        /// <summary>
        /// Spotlight: top is a narrow segment of width = rect.width * SpotTopWidthRatio.
        /// A mid line sits SpotMidRatio of the height below the top; the beam
        /// widens from the top segment to the mid line and then to the full rect
        /// width at the bottom. Alpha goes from transparent at the top to
        /// SpotMidAlpha at the mid line and SpotBottomAlpha at the bottom.
        /// </summary>
        static void PopulateSpotlight(VertexHelper vh, Rect r, Color32 solid)
        {
            float topHalfW = r.width * SpotTopWidthRatio * 0.5f;
            float midY = r.yMax - r.height * SpotMidRatio;
            // The mid line sits SpotMidRatio of the height down and the mid width is lerped by the
            // same ratio, so the mid vertices lie on the straight edge from top to bottom corners
            // and the two quads form one trapezoid. For width 200: topHalfW = 12, midHalfW = 12 +
            // 88 * 0.3 = 38.4.
            float midHalfW = Mathf.Lerp(topHalfW, r.width * 0.5f, SpotMidRatio);

            float cx = r.center.x;

            var transparent = WithAlpha(solid, 0f);
            var midMid = WithAlpha(solid, SpotMidAlpha);
            var botMid = WithAlpha(solid, SpotBottomAlpha);

            // Upper quad: from top narrow band down to the mid line.
            AddQuad(vh,
                bl: new Vector2(cx - midHalfW, midY),
                br: new Vector2(cx + midHalfW, midY),
                tr: new Vector2(cx + topHalfW, r.yMax),
                tl: new Vector2(cx - topHalfW, r.yMax),
                cbl: midMid, cbr: midMid, ctr: transparent, ctl: transparent);

            // Lower quad: from the mid line down to the full-width bottom edge.
            AddQuad(vh,
                bl: new Vector2(r.xMin, r.yMin),
                br: new Vector2(r.xMax, r.yMin),
                tr: new Vector2(cx + midHalfW, midY),
                tl: new Vector2(cx - midHalfW, midY),
                cbl: botMid, cbr: botMid, ctr: midMid, ctl: midMid);
        }

        /// <summary>
        /// Static slanted highlight band: the bottom edge starts at the rect's
        /// left side and the top edge ends at its right side. Solid color
        /// across the band.
        /// </summary>
        static void PopulateShine(VertexHelper vh, Rect r, Color32 solid)
        {
            float band = r.width * ShineBandRatio;
            // With inset = width - band, the top edge ends exactly at xMax. For width 100: bottom
            // spans 0..40 and top spans 60..100.
            float inset = r.width - band;
            AddQuad(vh,
                bl: new Vector2(r.xMin, r.yMin),
                br: new Vector2(r.xMin + band, r.yMin),
                tr: new Vector2(r.xMin + inset + band, r.yMax),
                tl: new Vector2(r.xMin + inset, r.yMax),
                cbl: solid, cbr: solid, ctr: solid, ctl: solid);
        }

        // ---------- Helpers ----------

        static void AddQuad(VertexHelper vh, Vector2 bl, Vector2 br, Vector2 tr, Vector2 tl,
            Color32 cbl, Color32 cbr, Color32 ctr, Color32 ctl)
        {
            int start = vh.currentVertCount;
            vh.AddVert(bl, cbl, Vector4.zero);
            vh.AddVert(br, cbr, Vector4.zero);
            vh.AddVert(tr, ctr, Vector4.zero);
            vh.AddVert(tl, ctl, Vector4.zero);
            // Both triangles share the bl-tr diagonal, and colours interpolate within each
            // triangle.
            vh.AddTriangle(start, start + 1, start + 2);
            vh.AddTriangle(start, start + 2, start + 3);
        }

        static Color32 WithAlpha(Color32 color, float alphaScale)
        {
            // Scales the graphic's existing alpha instead of replacing it, so fading the element's
            // colour also fades every stop. For a = 200 and scale 0.55, the result is 110.
            color.a = (byte)Mathf.RoundToInt(color.a * Mathf.Clamp01(alphaScale));
            return color;
        }
    }
}
