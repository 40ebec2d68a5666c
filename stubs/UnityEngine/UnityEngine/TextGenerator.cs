// Stand-in of Unity's TextGenerator: lays text out in lines with Font's plain metric and makes one quad per character.
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public sealed class TextGenerator
    {
        private const float LineHeightRatio = 1.15f;

        private readonly List<UIVertex> _verts = new List<UIVertex>();
        private int _lineCount;

        public TextGenerator() { }
        public TextGenerator(int initialCapacity) { }

        public IList<UIVertex> verts => _verts;
        public int vertexCount => _verts.Count;
        public int lineCount => _lineCount;

        public void Invalidate()
        {
            _verts.Clear();
            _lineCount = 0;
        }

        public float GetPreferredWidth(string str, TextGenerationSettings settings)
        {
            float size = PixelSize(settings, settings.fontSize);
            float width = 0f;
            foreach (var line in Layout(Visible(str, settings.richText), size, WrapWidth(settings)))
                width = Mathf.Max(width, line.Width);
            return width;
        }

        public float GetPreferredHeight(string str, TextGenerationSettings settings)
        {
            float size = PixelSize(settings, settings.fontSize);
            var lines = Layout(Visible(str, settings.richText), size, WrapWidth(settings));
            return Height(lines.Count, size, settings.lineSpacing);
        }

        /// <summary>
        /// settings.font, fontStyle, alignByGeometry, updateBounds and generateOutOfBounds are
        /// never read here, so neither the font nor bold or italic changes the layout or the quads,
        /// unlike in Unity.
        /// </summary>
        public bool Populate(string str, TextGenerationSettings settings)
        {
            Invalidate();
            string text = Visible(str, settings.richText);
            float wrap = WrapWidth(settings);
            float sf = settings.scaleFactor > 0f ? settings.scaleFactor : 1f;
            float boxW = settings.generationExtents.x * sf, boxH = settings.generationExtents.y * sf;

            int fontSize = settings.fontSize;
            if (settings.resizeTextForBestFit && boxW > 0f && boxH > 0f)
            {
                fontSize = settings.resizeTextMaxSize;
                while (fontSize > settings.resizeTextMinSize)
                {
                    float s = PixelSize(settings, fontSize);
                    var trial = Layout(text, s, wrap);
                    float w = 0f;
                    foreach (var l in trial) w = Mathf.Max(w, l.Width);
                    if (Height(trial.Count, s, settings.lineSpacing) <= boxH && w <= boxW) break;
                    fontSize--;
                }
            }

            float size = PixelSize(settings, fontSize);
            var lines = Layout(text, size, wrap);
            float lineStep = size * LineHeightRatio * (settings.lineSpacing == 0f ? 1f : settings.lineSpacing);
            float lineHeight = size * LineHeightRatio;
            if (settings.verticalOverflow == VerticalWrapMode.Truncate && boxH > 0f)
            {
                int fit = lineStep > 0f ? Mathf.Max(1, Mathf.FloorToInt((boxH - lineHeight) / lineStep) + 1) : lines.Count;
                if (lines.Count > fit) lines.RemoveRange(fit, lines.Count - fit);
            }
            _lineCount = lines.Count;

            // The box is placed around the pivot; lines are aligned inside it by textAnchor.
            float left = -settings.pivot.x * boxW, top = (1f - settings.pivot.y) * boxH;
            float total = Height(lines.Count, size, settings.lineSpacing);
            int anchor = (int)settings.textAnchor;
            int column = anchor % 3, row = anchor / 3;
            float y = row == 0 ? top : row == 1 ? top - (boxH - total) * 0.5f : top - (boxH - total);
            Color32 color = settings.color;
            foreach (var line in lines)
            {
                float x = column == 0 ? left : column == 1 ? left + (boxW - line.Width) * 0.5f : left + boxW - line.Width;
                float baseline = y - size * 0.8f * LineHeightRatio;
                foreach (char c in line.Text)
                {
                    float adv = Font.Advance(c, size);
                    if (!char.IsWhiteSpace(c) && adv > 0f)
                        AddQuad(x, baseline - size * 0.2f, x + adv, baseline + size * 0.8f, color);
                    x += adv;
                }
                y -= lineStep;
            }
            return true;
        }

        private void AddQuad(float x0, float y0, float x1, float y1, Color32 color)
        {
            // Each character quad gets uv 0..1 over the whole texture, not the glyph's place in a
            // font atlas as in Unity.
            var v = UIVertex.simpleVert;
            v.color = color;
            v.position = new Vector3(x0, y1, 0f); v.uv0 = new Vector4(0f, 1f, 0f, 0f); _verts.Add(v);
            v.position = new Vector3(x1, y1, 0f); v.uv0 = new Vector4(1f, 1f, 0f, 0f); _verts.Add(v);
            v.position = new Vector3(x1, y0, 0f); v.uv0 = new Vector4(1f, 0f, 0f, 0f); _verts.Add(v);
            v.position = new Vector3(x0, y0, 0f); v.uv0 = new Vector4(0f, 0f, 0f, 0f); _verts.Add(v);
        }

        private static float PixelSize(TextGenerationSettings s, int fontSize) =>
            (fontSize > 0 ? fontSize : 14) * (s.scaleFactor > 0f ? s.scaleFactor : 1f);

        private static float WrapWidth(TextGenerationSettings s)
        {
            float w = s.generationExtents.x * (s.scaleFactor > 0f ? s.scaleFactor : 1f);
            return s.horizontalOverflow == HorizontalWrapMode.Wrap && w > 0f ? w : float.PositiveInfinity;
        }

        private static float Height(int lines, float size, float spacing)
        {
            if (lines <= 0) return 0f;
            float h = size * LineHeightRatio;
            return h + (lines - 1) * h * (spacing == 0f ? 1f : spacing);
        }

        private struct Line
        {
            public string Text;
            public float Width;
        }

        // Splits at new lines and, when the width is finite, wraps at the last space (or anywhere for wide characters).
        private static List<Line> Layout(string text, float size, float maxWidth)
        {
            var lines = new List<Line>();
            var current = new StringBuilder();
            float width = 0f;
            foreach (char c in text ?? string.Empty)
            {
                if (c == '\n')
                {
                    lines.Add(new Line { Text = current.ToString(), Width = width });
                    current.Clear();
                    width = 0f;
                    continue;
                }
                float adv = Font.Advance(c, size);
                if (width + adv > maxWidth && current.Length > 0 && c != ' ')
                {
                    string s = current.ToString();
                    int space = Font.IsWide(c) ? -1 : s.LastIndexOf(' ');
                    string head = space > 0 ? s.Substring(0, space) : s;
                    string tail = space > 0 ? s.Substring(space + 1) : string.Empty;
                    lines.Add(new Line { Text = head, Width = Measure(head, size) });
                    current.Clear().Append(tail);
                    width = Measure(tail, size);
                }
                current.Append(c);
                width += adv;
            }
            lines.Add(new Line { Text = current.ToString(), Width = width });
            return lines;
        }

        private static float Measure(string s, float size)
        {
            float w = 0f;
            foreach (char c in s) w += Font.Advance(c, size);
            return w;
        }

        private static readonly string[] RichTags = { "b", "i", "color", "size", "material", "quad" };

        // Rich-text tags (<b>, <i>, <color=…>, <size=…>, …) take no room.
        private static string Visible(string str, bool richText)
        {
            // Tags are only removed: <color>, <size>, <b> and <i> change neither colour, size nor
            // width here, as they do in Unity.
            if (string.IsNullOrEmpty(str)) return string.Empty;
            if (!richText || str.IndexOf('<') < 0) return str;
            var sb = new StringBuilder(str.Length);
            int i = 0;
            while (i < str.Length)
            {
                if (str[i] == '<')
                {
                    int end = str.IndexOf('>', i);
                    if (end > i && IsTag(str.Substring(i + 1, end - i - 1)))
                    {
                        i = end + 1;
                        continue;
                    }
                }
                sb.Append(str[i]);
                i++;
            }
            return sb.ToString();
        }

        private static bool IsTag(string inner)
        {
            string t = inner.StartsWith("/") ? inner.Substring(1) : inner;
            int eq = t.IndexOf('=');
            if (eq >= 0) t = t.Substring(0, eq);
            foreach (var tag in RichTags) if (t == tag) return true;
            return false;
        }
    }
}
