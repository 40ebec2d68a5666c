/*
 * Draws a small SVG subset from a TextAsset as a Unity UI mesh. EnsureParsed scans the text once
 * per assigned asset with regular expressions, turning paths into point lists and circles into
 * dots, keeping both in one document-order list, and storing outlines found inside clipPath
 * elements by id. OnPopulateMesh then walks that list and approximates each dot by a 20-gon, cut
 * by its group's clip outline when it has one. It emits triangle fans for fills and quad strips
 * for strokes, all mapped from viewBox space into the pixel-adjusted rect.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    /// <summary>
    /// CAMPUS GATE theme의 SVG(TextAsset)를 런타임에 읽어서
    /// 캔버스 좌표 그대로 그리는 컴포넌트.
    ///
    /// 원칙:
    ///  - SVG viewBox 좌표계를 RectTransform 영역에 그대로 맞춰 그린다.
    ///  - 원(circle)은 고정 분할 수의 폴리곤으로 근사한다.
    ///  - 최종 색은 SVG 색에 Graphic.color를 곱한 값이다.
    ///
    /// 지원 SVG 서브셋:
    ///  - svg root(viewBox), g(opacity, clip-path)
    ///  - path(M/L/H/V/Z, fill, stroke, stroke-width, opacity, transform=translate)
    ///  - circle(cx, cy, r, fill, opacity)
    ///  - defs: clipPath > path — circle을 볼록 다각형으로 잘라내는 데 사용
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public class CampusGateSvgFrame : MaskableGraphic
    {
        /// <summary>
        /// Assigning through this property clears the parse cache and marks the vertices dirty,
        /// which forces a re-parse on the next rebuild even when the same asset is assigned again.
        /// </summary>
        public TextAsset Svg
        {
            get => _svg;
            set { _svg = value; _parsedFrom = null; SetVerticesDirty(); }
        }

        [SerializeField] private TextAsset _svg;

        /// <summary>
        /// Number of vertices in each circle's polygon: one every 18 degrees, starting at angle 0.
        /// </summary>
        const int CircleSegments = 20;

        readonly List<Shape> _shapes = new List<Shape>();
        readonly List<Dot> _dots = new List<Dot>();
        /// <summary>
        /// Holds Shape and Dot instances interleaved in the order their tags appear, and
        /// OnPopulateMesh draws them in that order.
        /// </summary>
        readonly List<object> _order = new List<object>();   // paint order
        /// <summary>
        /// Reset to 0 0 100 100 on each parse and replaced only by an svg tag whose viewBox has
        /// exactly four numbers.
        /// </summary>
        Rect _viewBox;
        /// <summary>
        /// The asset the lists were built from; EnsureParsed re-parses whenever this differs from
        /// _svg.
        /// </summary>
        TextAsset _parsedFrom;

        class Shape
        {
            /// <summary>
            /// Outline in viewBox units, with any translate already added; the fill assumes it is
            /// convex.
            /// </summary>
            public List<Vector2> Points;
            public Color Fill;
            public bool HasFill;
            public Color Stroke;
            /// <summary>
            /// Stays 0 unless a stroke color parsed, and that 0 is what skips the outline pass.
            /// </summary>
            public float StrokeWidth;
        }

        class Dot
        {
            public Vector2 Center;
            public float Radius;
            public Color Fill;
            /// <summary>
            /// Clip outline shared by reference with the parse-time clip dictionary; null draws the
            /// full circle.
            /// </summary>
            public List<Vector2> Clip;
        }

        /// <summary>
        /// Clears the mesh first, so a missing or empty SVG yields nothing; otherwise each item's
        /// geometry is appended after the previous one's.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (!EnsureParsed()) return;

            var r = GetPixelAdjustedRect();
            foreach (var o in _order)
            {
                if (o is Shape s)
                {
                    if (s.HasFill)
                        AddConvexFill(vh, s.Points, s.Fill, r);

                    // The fill goes in before the stroke, so for one shape the stroke's triangles
                    // follow the fill's.
                    if (s.StrokeWidth > 0f)
                        AddStroke(vh, s.Points, s.StrokeWidth, s.Stroke, r);

                    continue;
                }

                var d = o as Dot;
                if (d == null) continue;
                var pts = new List<Vector2>(CircleSegments);
                for (int i = 0; i < CircleSegments; i++)
                {
                    // The angle step is 2π/20; with Radius 5 at center (50,50), the first vertex
                    // is (55,50).
                    float a = i * Mathf.PI * 2f / CircleSegments;
                    pts.Add(d.Center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * d.Radius);
                }

                // Clipping can cut the 20-gon down to fewer than three points, or to none when the
                // circle lies wholly outside the clip, and such dots are skipped.
                var drawn = d.Clip != null ? ClipConvex(pts, d.Clip) : pts;
                if (drawn.Count >= 3)
                    AddConvexFill(vh, drawn, d.Fill, r);
            }
        }

        /// <summary>
        /// Returns whether there is anything to draw, parsing only when the cache key differs from
        /// the asset. Tags are handled in the order the regex finds them, so inDefs, the current
        /// clip id and the group stack follow document nesting. A clip-path reference resolves only
        /// against clipPath outlines that appear earlier in the text.
        /// </summary>
        bool EnsureParsed()
        {
            if (_svg == null) return false;
            if (_parsedFrom == _svg) return _order.Count > 0;

            _parsedFrom = _svg;
            _shapes.Clear();
            _dots.Clear();
            _order.Clear();
            _viewBox = new Rect(0, 0, 100, 100);

            var clips = new Dictionary<string, List<Vector2>>();
            string pendingClipId = null;
            bool inDefs = false;
            // Each g opening saves the outer opacity and clip here, and its closing tag restores
            // them; a closing g with nothing saved is ignored.
            var filterStack = new Stack<(float Opacity, List<Vector2> Clip)>();
            float groupOpacity = 1f;
            List<Vector2> groupClip = null;

            foreach (Match m in TagRegex.Matches(_svg.text))
            {
                // Group 1 is a leading slash, group 2 the tag name, group 3 the raw attribute text
                // and group 4 a trailing slash.
                bool closing = m.Groups[1].Value == "/";
                bool selfClosing = m.Groups[4].Value == "/";
                string name = m.Groups[2].Value;
                var attrs = ParseAttrs(m.Groups[3].Value);

                if (closing)
                {
                    if (name == "defs") inDefs = false;
                    else if (name == "clipPath") pendingClipId = null;
                    else if (name == "g" && filterStack.Count > 0)
                    {
                        var saved = filterStack.Pop();
                        groupOpacity = saved.Opacity;
                        groupClip = saved.Clip;
                    }
                    continue;
                }

                if (name == "svg")
                {
                    if (!attrs.TryGetValue("viewBox", out var vb)) continue;
                    var nums = ParseNumbers(vb);
                    if (nums.Count != 4) continue;
                    _viewBox = new Rect(nums[0], nums[1], nums[2], nums[3]);
                    continue;
                }
                if (name == "defs")
                {
                    // A self-closing defs has no children, so it must not switch defs mode on.
                    if (selfClosing) continue;
                    inDefs = true;
                    continue;
                }
                if (name == "clipPath")
                {
                    if (selfClosing) continue;
                    // A clipPath without an id leaves pendingClipId null: its paths are then
                    // dropped inside defs but drawn like ordinary paths outside it.
                    pendingClipId = attrs.TryGetValue("id", out var id) ? id : null;
                    continue;
                }
                if (name == "g")
                {
                    if (selfClosing) continue;
                    filterStack.Push((groupOpacity, groupClip));
                    // Opacity multiplies down the nesting: a group at 0.5 inside one at 0.8 gives
                    // 0.4 for its children, and that value is later folded into each color's
                    // alpha.
                    groupOpacity *= ParseFloat(attrs, "opacity", 1f);
                    if (attrs.TryGetValue("clip-path", out var cp))
                    {
                        var cm = Regex.Match(cp, @"url\(#([^)]+)\)");
                        if (cm.Success && clips.TryGetValue(cm.Groups[1].Value, out var clipPts))
                            groupClip = clipPts;
                    }
                    continue;
                }
                if (name == "path")
                {
                    if (!attrs.TryGetValue("d", out var d)) continue;
                    var pts = ParsePath(d);
                    if (pts.Count < 3) continue;

                    // Paths in defs or inside a clipPath are never drawn; only those under a clip
                    // id are kept, and their points are stored untranslated.
                    if (inDefs || pendingClipId != null)
                    {
                        if (pendingClipId != null) clips[pendingClipId] = pts;
                        continue;
                    }

                    ApplyTranslate(attrs, pts);

                    var s = new Shape { Points = pts };
                    float opacity = groupOpacity * ParseFloat(attrs, "opacity", 1f);
                    s.HasFill = TryParseColor(attrs, "fill", opacity, out s.Fill);
                    if (TryParseColor(attrs, "stroke", opacity, out s.Stroke))
                        s.StrokeWidth = ParseFloat(attrs, "stroke-width", 1f);
                    _shapes.Add(s);
                    _order.Add(s);
                    continue;
                }
                if (name == "circle")
                {
                    // Circles ignore transform; a dot is kept only when it has a parseable fill
                    // and a positive r.
                    if (!inDefs)
                    {
                        float opacity = groupOpacity * ParseFloat(attrs, "opacity", 1f);
                        if (TryParseColor(attrs, "fill", opacity, out var fill))
                        {
                            var d = new Dot
                            {
                                Center = new Vector2(ParseFloat(attrs, "cx", 0f), ParseFloat(attrs, "cy", 0f)),
                                Radius = ParseFloat(attrs, "r", 0f),
                                Fill = fill,
                                Clip = groupClip
                            };
                            if (d.Radius > 0f)
                            {
                                _dots.Add(d);
                                _order.Add(d);
                            }
                        }
                    }
                    continue;
                }
            }
            return _order.Count > 0;
        }

        // ---- SVG subset parsing ----

        static readonly Regex TagRegex = new Regex(@"<(/?)([a-zA-Z]+)([^>]*?)(/?)>", RegexOptions.Compiled);
        /// <summary>
        /// Only double-quoted attribute values are recognised; when a name repeats, ParseAttrs
        /// keeps the last value.
        /// </summary>
        static readonly Regex AttrRegex = new Regex(@"([a-zA-Z\-:]+)=""([^""]*)""", RegexOptions.Compiled);
        /// <summary>
        /// Tokens are single command letters or numbers such as -1.5, .5 or 2e3; commas and spaces
        /// never form tokens, so they act only as separators.
        /// </summary>
        static readonly Regex PathTokenRegex = new Regex(@"[MLHVZmlhvz]|-?\d*\.?\d+(?:[eE][-+]?\d+)?", RegexOptions.Compiled);

        static Dictionary<string, string> ParseAttrs(string raw)
        {
            var attrs = new Dictionary<string, string>();
            foreach (Match a in AttrRegex.Matches(raw))
                attrs[a.Groups[1].Value] = a.Groups[2].Value;
            return attrs;
        }

        /// <summary>
        /// Pulls every number out of a string regardless of separators, so "0,0 200 100" gives four
        /// values and "10-5" gives 10 and -5.
        /// </summary>
        static List<float> ParseNumbers(string s)
        {
            var list = new List<float>();
            foreach (Match m in Regex.Matches(s, @"-?\d*\.?\d+(?:[eE][-+]?\d+)?"))
                list.Add(float.Parse(m.Value, CultureInfo.InvariantCulture));
            return list;
        }

        /// <summary>
        /// Returns the fallback when the key is missing or the value is not a plain number, so
        /// "50%" reads as the fallback.
        /// </summary>
        static float ParseFloat(Dictionary<string, string> attrs, string key, float fallback)
        {
            if (attrs.TryGetValue(key, out var s) && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var f))
                return f;
            return fallback;
        }

        /// <summary>
        /// Fails for a missing value or "none", leaving Color.clear; otherwise it parses with
        /// ColorUtility.TryParseHtmlString and scales alpha, so #FF0000 at opacity 0.4 gets alpha
        /// 0.4.
        /// </summary>
        static bool TryParseColor(Dictionary<string, string> attrs, string key, float opacity, out Color color)
        {
            color = Color.clear;
            if (!attrs.TryGetValue(key, out var s) || s == "none") return false;
            if (!ColorUtility.TryParseHtmlString(s, out color)) return false;
            color.a *= opacity;
            return true;
        }

        /// <summary>
        /// Only the first translate(...) in the attribute is applied, and one number moves x alone:
        /// translate(10) adds (10,0) to every point. Any other transform kind leaves the points
        /// unchanged.
        /// </summary>
        static void ApplyTranslate(Dictionary<string, string> attrs, List<Vector2> pts)
        {
            if (!attrs.TryGetValue("transform", out var t)) return;
            var m = Regex.Match(t, @"translate\(([^)]*)\)");
            if (!m.Success) return;
            var nums = ParseNumbers(m.Groups[1].Value);
            var offset = new Vector2(nums.Count > 0 ? nums[0] : 0f, nums.Count > 1 ? nums[1] : 0f);
            for (int i = 0; i < pts.Count; i++)
                pts[i] += offset;
        }

        // M/L/H/V/Z only. A closing point equal to the start is dropped.
        static List<Vector2> ParsePath(string d)
        {
            // Each numeric step appends the new current point, so the result is a single polyline,
            // and a later M or m adds its point to the same list. Numbers after a command reuse
            // it, so "M0 0 10 0 10 10" gives three points.
            var pts = new List<Vector2>();
            var tokens = PathTokenRegex.Matches(d);
            char cmd = 'M';
            var cur = Vector2.zero;
            int i = 0;
            float Next() => float.Parse(tokens[i++].Value, CultureInfo.InvariantCulture);
            while (i < tokens.Count)
            {
                var tok = tokens[i].Value;
                if (tok.Length == 1 && char.IsLetter(tok[0]))
                {
                    cmd = tok[0];
                    i++;
                    // Z adds no point
                    if (cmd == 'Z' || cmd == 'z') continue;
                }

                // A command letter at the very end has no operands, so parsing stops instead of
                // reading past the tokens.
                if (i >= tokens.Count) break;
                switch (cmd)
                {
                    case 'M':
                    case 'L':
                        cur = new Vector2(Next(), Next());
                        break;
                    case 'm':
                    case 'l':
                        cur += new Vector2(Next(), Next());
                        break;
                    case 'H':
                        cur = new Vector2(Next(), cur.y);
                        break;
                    case 'h':
                        cur = new Vector2(cur.x + Next(), cur.y);
                        break;
                    case 'V':
                        cur = new Vector2(cur.x, Next());
                        break;
                    case 'v':
                        cur = new Vector2(cur.x, cur.y + Next());
                        break;
                    // Reached only after Z or z, since the regex yields no other letters; stray
                    // numbers there are skipped one token at a time.
                    default:
                        i++;
                        continue;
                }

                pts.Add(cur);
            }

            // A squared distance under 1e-6 means points closer than 0.001 units count as the
            // start point.
            if (pts.Count > 1 && (pts[0] - pts[pts.Count - 1]).sqrMagnitude < 1e-6f)
                pts.RemoveAt(pts.Count - 1);
            return pts;
        }

        // ---- drawing helpers (canvas coords → local rect coords) ----

        Vector2 ToLocal(Vector2 p, Rect r)
        {
            // Maps the viewBox onto the rect and flips y, since SVG y grows downward and UI y
            // upward: with viewBox 0 0 100 100 and a 100-wide rect from (-50,-50), point (25,10)
            // maps to (-25,40).
            float x = r.xMin + (p.x - _viewBox.x) / _viewBox.width * r.width;
            float y = r.yMax - (p.y - _viewBox.y) / _viewBox.height * r.height;
            return new Vector2(x, y);
        }

        /// <summary>
        /// Builds a triangle fan around the average of the points: one center vertex plus one per
        /// point, and pts.Count triangles. This is correct for convex outlines. The SVG color is
        /// multiplied by Graphic.color before the conversion to Color32.
        /// </summary>
        void AddConvexFill(VertexHelper vh, List<Vector2> pts, Color c, Rect r)
        {
            var col = (Color32)(c * color);
            int baseIdx = vh.currentVertCount;
            var center = Vector2.zero;
            foreach (var p in pts) center += p;
            center /= pts.Count;

            vh.AddVert(ToLocal(center, r), col, Vector4.zero);
            foreach (var p in pts)
                vh.AddVert(ToLocal(p, r), col, Vector4.zero);

            for (int i = 0; i < pts.Count; i++)
                vh.AddTriangle(baseIdx, baseIdx + 1 + i, baseIdx + 1 + (i + 1) % pts.Count);
        }

        /// <summary>
        /// Emits a closed stroke centered on the outline, with two vertices per point at baseIdx+2i
        /// and baseIdx+2i+1 and two triangles per edge; the last edge wraps to point 0.
        /// </summary>
        void AddStroke(VertexHelper vh, List<Vector2> pts, float width, Color c, Rect r)
        {
            int n = pts.Count;
            // The orientation sign makes EdgeNormal point outward for either winding, so offsetA
            // lies outside the outline and offsetB inside.
            float sign = SignedArea(pts) > 0 ? 1f : -1f;
            float h = width * 0.5f;

            var offsetA = new Vector2[n];
            var offsetB = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                var pA = pts[(i - 1 + n) % n];
                var p = pts[i];
                var pB = pts[(i + 1) % n];
                var n1 = EdgeNormal(pA, p, sign);
                var n2 = EdgeNormal(p, pB, sign);
                var t = (n1 + n2).normalized;
                // Miter join: dividing the half width by the cosine between bisector and edge
                // normal keeps each side at distance h from the edge. At a right angle that cosine
                // is 0.707, giving 1.414·h, and the 0.25 floor caps the miter at four times h.
                float len = Mathf.Max(0.25f, Vector2.Dot(t, n2));
                offsetA[i] = p + t * (h / len);
                offsetB[i] = p - t * (h / len);
            }
            var col = (Color32)(c * color);
            int baseIdx = vh.currentVertCount;
            for (int i = 0; i < n; i++)
            {
                vh.AddVert(ToLocal(offsetA[i], r), col, Vector4.zero);
                vh.AddVert(ToLocal(offsetB[i], r), col, Vector4.zero);
            }

            for (int i = 0; i < n; i++)
            {
                int i0 = baseIdx + i * 2;
                int i1 = baseIdx + ((i + 1) % n) * 2;
                vh.AddTriangle(i0, i1, i0 + 1);
                vh.AddTriangle(i1, i1 + 1, i0 + 1);
            }
        }

        static Vector2 EdgeNormal(Vector2 a, Vector2 b, float sign)
        {
            var d = (b - a).normalized;
            // Turns the edge direction a quarter turn, (x,y) to (y,-x), then applies the
            // orientation sign.
            return new Vector2(d.y, -d.x) * sign;
        }

        /// <summary>
        /// Shoelace formula: (0,0),(1,0),(1,1),(0,1) gives +1 and the reverse order gives -1;
        /// callers use only the sign.
        /// </summary>
        static float SignedArea(List<Vector2> pts)
        {
            float a = 0f;
            for (int i = 0; i < pts.Count; i++)
            {
                var p = pts[i];
                var q = pts[(i + 1) % pts.Count];
                a += p.x * q.y - q.x * p.y;
            }
            return a * 0.5f;
        }

        // Sutherland–Hodgman against a convex clip polygon
        static List<Vector2> ClipConvex(List<Vector2> subject, List<Vector2> clip)
        {
            var output = new List<Vector2>(subject);
            // The winding sign lets the inside test work for clip outlines of either orientation;
            // points exactly on an edge count as inside.
            float clipSign = SignedArea(clip) > 0 ? 1f : -1f;
            // Each clip edge cuts the working polygon in turn, and once it is empty the remaining
            // edges are skipped.
            for (int e = 0; e < clip.Count && output.Count > 0; e++)
            {
                var a = clip[e];
                var b = clip[(e + 1) % clip.Count];
                var input = output;
                output = new List<Vector2>(input.Count + 2);
                for (int i = 0; i < input.Count; i++)
                {
                    var p = input[i];
                    var q = input[(i + 1) % input.Count];
                    bool pIn = Side(a, b, p) * clipSign >= 0f;
                    bool qIn = Side(a, b, q) * clipSign >= 0f;
                    if (pIn) output.Add(p);
                    // An edge that crosses the clip line adds its crossing point, which keeps the
                    // output a closed polygon.
                    if (pIn != qIn) output.Add(Intersect(a, b, p, q));
                }
            }
            return output;
        }

        /// <summary>
        /// Cross product of a→b with a→p: its sign gives the side of the line that p lies on, and
        /// it is zero on the line.
        /// </summary>
        static float Side(Vector2 a, Vector2 b, Vector2 p) => (b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x);

        static Vector2 Intersect(Vector2 a, Vector2 b, Vector2 p, Vector2 q)
        {
            float ds = Side(a, b, p);
            float de = Side(a, b, q);
            // p and q differ in inside status here, so ds and de differ and the division is
            // defined; with ds 2 and de -6, t is 0.25, a quarter of the way from p to q.
            float t = ds / (ds - de);
            return p + (q - p) * t;
        }
    }
}
